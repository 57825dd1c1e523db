/*
 * Immutable record bundling a model, prompt, size, count, seed and optional picture.
 */
using ImageModel = App.Meetings.ModelSpec;
namespace App.Meetings;

public sealed record ImageRequest(ImageModel Model, string Prompt, int Width, int Height, int Count, long Seed, byte[]? Picture, bool TileCoder)
{
}
