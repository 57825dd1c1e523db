/*
 * Turns a target file size and a duration into encoder bitrates. VideoSettings splits the budget
 * between audio and video and picks a short-side cap, AudioSettings gives an audio-only rate, and
 * ScaleBitrate lowers a rate after an encode came out larger than its target.
 */
namespace App.Layout;

/// <summary>目標ファイルサイズからビットレートを決める。</summary>
public static class BitrateCalculator
{
    public const int MinVideoKbps = 60;

    public const int MinAudioKbps = 24;

    private const double UsableShare = 0.96;

    /// <summary>映像と音声のビットレートと短辺の上限を返す。収まらなければ null。</summary>
    public static EncodeSettings? VideoSettings(long targetBytes, double durationSeconds, int? sourceShortSide)
    {
        if (targetBytes <= 0L || durationSeconds <= 0d)
        {
            return null;
        }

        // Budget in kbps with 4% held back, so 10,000,000 bytes over 100 s gives 800 × 0.96 = 768.
        double totalKbps = targetBytes * 8d / durationSeconds / 1000d * UsableShare;
        int audioKbps = totalKbps >= 2000d ? 128 : totalKbps >= 800d ? 96 : totalKbps >= 300d ? 64 : 32;
        int videoKbps = (int)Math.Floor(totalKbps - audioKbps);
        if (videoKbps < MinVideoKbps)
        {
            return null;
        }

        // Continuing the example, 768 picks 64 kbps audio and leaves 704 for video, so the cap is
        // 720.
        int? maxShortSide = videoKbps switch
        {
            < 300 => 360,
            < 700 => 480,
            < 1500 => 720,
            < 4000 => 1080,
            _ => null,
        };
        // The cap is dropped when the source short side is already no larger than it, so a 720
        // source at 704 kbps is not resized.
        if (maxShortSide is int limit && sourceShortSide is int source && source <= limit)
        {
            maxShortSide = null;
        }

        return new EncodeSettings(videoKbps, audioKbps, maxShortSide);
    }

    /// <summary>音声のみのビットレートを返す。収まらなければ null。</summary>
    public static EncodeSettings? AudioSettings(long targetBytes, double durationSeconds)
    {
        if (targetBytes <= 0L || durationSeconds <= 0d)
        {
            return null;
        }

        int kbps = (int)Math.Floor(targetBytes * 8d / durationSeconds / 1000d * UsableShare);
        if (kbps >= MinAudioKbps)
        {
            return new EncodeSettings(0, Math.Min(320, kbps), null);
        }

        return null;
    }

    /// <summary>実サイズが目標を超えたとき、比率に合わせてビットレートを下げる。</summary>
    public static int ScaleBitrate(int bitrateKbps, long targetBytes, long actualBytes)
    {
        if (actualBytes > 0L && actualBytes > targetBytes)
        {
            // Shrinks the rate by the size ratio with a further 5% margin and never goes below 30.
            // For example, 1000 kbps with a 9 MB target and a 10 MB result gives 855.
            return Math.Max(30, (int)Math.Floor(bitrateKbps * ((double)targetBytes / actualBytes) * 0.95));
        }

        return bitrateKbps;
    }
}
