namespace EvteFen.Desktop.Streaming;

/// <summary>
/// 保存済みかどうかと、カバー画像のパス。
/// </summary>
public sealed record SavedClipInfo(bool Saved, string CoverImagePath);
