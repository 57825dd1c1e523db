using App.Styling;

namespace App.Layout;

/// <summary>구간 기반 제목 카드. 영상에 오버레이되는 텍스트·이미지 1개의 명세.</summary>
public sealed record Caption(
    double Start, // 타임라인 시작(초)
    double End, // 타임라인 끝(초)
    int Kind,
    string Text,
    double X, // 중앙 (0~1)
    double Y,
    double Size, // 높이 비율 (카드 종류별 범위 다름)
    string Color,
    bool Box,
    string Background,
    int Motion, // 0 정적, 1 페이드, 2 블러
    string? ImagePath = null)
{
    /// <summary>
    /// Keyframes for image motion; defaults to an empty list so callers can enumerate without a
    /// null check.
    /// </summary>
    public IReadOnlyList<Keyframe> Keys { get; init; } = [];
}
