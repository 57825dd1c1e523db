/*
 * An immutable value type groups three doubles, In, Out and At, and compares by value.
 */
namespace Playlists
{
    public readonly record struct SampleTriple(double In, double Out, double At);
}
