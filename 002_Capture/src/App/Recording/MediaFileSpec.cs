/*
 * Describes one media input file: path, follow flag and optional format.
 */
namespace App.Recording;

internal sealed record MediaFileSpec(string Path, bool Follow, string? Format = null);
