namespace Capture;

/// <summary>受け入れと信頼の可否</summary>
internal sealed record AccessPolicy(bool Accept, bool Trust);
