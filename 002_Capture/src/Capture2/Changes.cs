/*
 * Declares immutable value-equal records for item and byte transfer progress, job completion with
 * an optional error and wait time, and shelves with their items.
 */
using System;
using System.Collections.Generic;

namespace Capture2;

public sealed record TransferProgress(int ItemsDone, int ItemsTotal, long BytesDone, long BytesTotal);

public sealed record JobStatus(bool Done, string? Error, System.TimeSpan Wait);

public sealed record Shelf(string ShelfId, string ShelfName, IReadOnlyList<ShelfItem> Items, bool Sealed = false);

public sealed record ShelfItem(string Kind, string Name, string FromName);
