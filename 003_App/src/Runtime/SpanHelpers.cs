using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace App.Runtime;

/// <summary>
/// Helper class for reinterpreting buffers as references and spans of another type
/// </summary>
sealed class SpanHelpers
{
    /// <summary>
    /// The offset counts TTo elements, not bytes, and no bounds are checked against the buffer.
    /// </summary>
    internal static ref TTo ElementRef<TBuffer, TTo>(ref TBuffer buffer, int offset)
    {
        return ref Unsafe.Add(ref Unsafe.As<TBuffer, TTo>(ref buffer), offset);
    }

    /// <summary>
    /// The count is in TTo elements, and the span aliases the buffer's memory.
    /// </summary>
    internal static ReadOnlySpan<TTo> CreateSpan<TBuffer, TTo>(in TBuffer buffer, int count)
    {
        return MemoryMarshal.CreateReadOnlySpan(ref Unsafe.As<TBuffer, TTo>(ref Unsafe.AsRef(in buffer)), count);
    }
}
