/*
 * Immutable stream URL with optional width, height and frame rate, each defaulting to zero.
 */
namespace AdFilter;

public sealed record StreamVariant(string Url, int Width = 0, int Height = 0, int Fps = 0);
