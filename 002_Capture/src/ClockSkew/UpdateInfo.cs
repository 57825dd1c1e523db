namespace ClockSkew;

/// <summary>
/// 更新確認で取得した最新バージョンやパッケージ等の情報。
/// </summary>
public sealed class UpdateInfo
{
    /// <summary>書式バージョン</summary>
    public int Schema { get; set; }

    /// <summary>製品名</summary>
    public string Product { get; set; } = string.Empty;

    /// <summary>配信チャネル</summary>
    public string Channel { get; set; } = string.Empty;

    /// <summary>プラットフォーム</summary>
    public string Platform { get; set; } = string.Empty;

    /// <summary>現在のバージョン</summary>
    public string CurrentVersion { get; set; } = string.Empty;

    /// <summary>更新があるかどうか</summary>
    public bool UpdateAvailable { get; set; }

    /// <summary>最新バージョン</summary>
    public string LatestVersion { get; set; } = string.Empty;

    /// <summary>必須更新かどうか</summary>
    public bool Mandatory { get; set; }

    /// <summary>公開日時 (UTC)</summary>
    public string? PublishedAtUtc { get; set; }

    /// <summary>リリースノート</summary>
    public string? ReleaseNotes { get; set; }

    /// <summary>配布パッケージ</summary>
    public UpdatePackage? Package { get; set; }

    /// <summary>確認日時 (UTC)</summary>
    public string? CheckedAtUtc { get; set; }
}
