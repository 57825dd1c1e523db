/*
 * Declares immutable status and result records that compare by value, with shared prebuilt
 * UnlockResult instances for the deleted and password-required outcomes.
 */
using System;
using System.Collections.Generic;

namespace App.Completions;

public sealed record StorageQuota(long? AllowanceBytes, long UsedBytes, DateOnly Resets, string State);
public sealed record LicenseStatus(bool Licensed, string LicenseId, string DeviceHash);
public sealed record RemovalResult(string Error, IReadOnlyList<string> RemovedNames, bool ChoiceStale = false);
public sealed record ValidationResult(string Error, string Warning = null);
internal sealed record SealedFileInfo(string SealedPath, string Hash, long Length, long WriteTicks);
public sealed record UnlockResult(bool Deleted, bool NeedsPassword, string Error)
{
    /// <summary>
    /// FromError leaves both flags false, so this result differs from the others only by its
    /// message.
    /// </summary>
    public static UnlockResult FromError(string e) => new(false, false, e);
    /// <summary>
    /// Sharing these instances works because positional record properties are init-only and cannot
    /// change after construction.
    /// </summary>
    public static readonly UnlockResult DeletedResult = new(true, false, null);
    public static readonly UnlockResult PasswordRequiredResult = new(false, true, null);
}
