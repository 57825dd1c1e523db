/*
 * Finds an executable for a named tool by checking, in order, a caller-supplied path, a fixed set
 * of folders under the app's data and base directories, and then each directory listed in an
 * environment variable. Candidate file names come from EnumeratePathCandidates, which puts known
 * aliases before the given name and, on Windows, adds a suffix. The first file that exists wins.
 * Only a match found in the app folders has execute permission added on non-Windows systems.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
namespace App.Runtime;

using EvteFen.Core.Abstractions;

public sealed class ExternalToolLocator : IExternalToolLocator
{
    /// <summary>
    /// Returns true with the first existing file; on failure resolvedPath is an empty string, never
    /// null.
    /// </summary>
    public bool TryResolve(string toolName, string explicitPath, out string resolvedPath)
    {
        if (!string.IsNullOrWhiteSpace(explicitPath))
        {
            // An explicit path that does not exist is not an error: the search continues with the
            // other sources.
            var normalized = Path.GetFullPath(explicitPath);
            if (File.Exists(normalized))
            {
                resolvedPath = normalized;
                return true;
            }
        }

        // The search is lazy, so File.Exists stops it at the first hit and later candidates are
        // never built.
        foreach (var candidate in EnumerateCandidates(toolName))
        {
            if (File.Exists(candidate))
            {
                resolvedPath = candidate;
                EnsureExecutableBit(resolvedPath);
                return true;
            }
        }

        // PATH-style lookup runs once per name, in the same alias-first order, and each name scans
        // every segment before the next name is tried.
        foreach (var candidate in EnumeratePathCandidates(toolName))
        {
            if (TryResolveFromPath(candidate, out resolvedPath))
            {
                return true;
            }
        }

        resolvedPath = string.Empty;
        return false;
    }

    private static IEnumerable<string> EnumerateCandidates(string toolName)
    {
        var folder = GetSubdirectoryName();
        // Distinct with ordinal comparison means that, when both roots are the same string, that
        // folder is searched only once.
        foreach (var root in new[] { StreamCaptureService.AppPaths.Directory, AppContext.BaseDirectory }.Distinct(StringComparer.Ordinal))
        {
            // Each name yields nine layouts per root before the next name is tried. For example,
            // on Windows, three aliases plus the tool name, each with and without the suffix, give
            // 8 names, 72 paths per root and 144 paths in all.
            foreach (var name in EnumeratePathCandidates(toolName))
            {
                yield return Path.Combine(root, name);
                // folder is the OS- and architecture-specific subdirectory, so layouts that
                // include it are tried before their architecture-neutral siblings.
                yield return Path.Combine(root, ResourceStrings.GetString126(), folder, name);
                yield return Path.Combine(root, ResourceStrings.GetString126(), name);
                yield return Path.Combine(root, ResourceStrings.GetString127(), ResourceStrings.GetString126(), folder, name);
                yield return Path.Combine(root, ResourceStrings.GetString127(), ResourceStrings.GetString126(), name);
                yield return Path.Combine(root, ResourceStrings.GetString128(), name);
                yield return Path.Combine(root, ResourceStrings.GetString129(), name);
                yield return Path.Combine(root, ResourceStrings.GetString130(), ResourceStrings.GetString106(), folder, name);
                yield return Path.Combine(root, ResourceStrings.GetString130(), ResourceStrings.GetString106(), name);
            }
        }
    }

    private static IEnumerable<string> EnumeratePathCandidates(string toolName)
    {
        foreach (var alias in EnumerateAliases(toolName))
        {
            yield return alias;
        }

        // The given name always comes after its aliases, so an alias file wins when both exist.
        yield return toolName;
        if (OperatingSystem.IsWindows())
        {
            // The suffix is skipped when the name already ends with it, ignoring case, which
            // avoids a doubled suffix.
            if (!toolName.EndsWith(ResourceStrings.GetString131(), StringComparison.OrdinalIgnoreCase))
            {
                yield return toolName + ResourceStrings.GetString131();
            }
        }
    }

    private static IEnumerable<string> EnumerateAliases(string toolName)
    {
        // Trimming and lowercasing make alias matching insensitive to case and surrounding spaces.
        // Names outside the two known groups yield no aliases.
        var key = toolName.Trim().ToLowerInvariant();
        IEnumerable<string> aliases;
        if (key == ResourceStrings.GetString106() || key == ResourceStrings.GetString132())
        {
            aliases = new[] { ResourceStrings.GetString135(), ResourceStrings.GetString136(), ResourceStrings.GetString137() };
        }
        else if (key == ResourceStrings.GetString133() || key == ResourceStrings.GetString134())
        {
            aliases = new[] { ResourceStrings.GetString138(), ResourceStrings.GetString139() };
        }
        else
        {
            aliases = Array.Empty<string>();
        }

        foreach (var alias in aliases)
        {
            yield return alias;
            if (OperatingSystem.IsWindows() && !alias.EndsWith(ResourceStrings.GetString131(), StringComparison.OrdinalIgnoreCase))
            {
                yield return alias + ResourceStrings.GetString131();
            }
        }
    }

    private static bool TryResolveFromPath(string toolName, out string resolvedPath)
    {
        // A missing or blank variable ends this lookup at once with false.
        var pathValue = Environment.GetEnvironmentVariable(ResourceStrings.GetString0());
        if (string.IsNullOrWhiteSpace(pathValue))
        {
            resolvedPath = string.Empty;
            return false;
        }

        // Empty segments, such as those from adjacent separators, are dropped and each segment is
        // trimmed before combining.
        foreach (var segment in pathValue.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                // Path.Combine can throw on a segment with invalid characters. The empty catch
                // skips that segment instead of aborting the whole search.
                var candidate = Path.Combine(segment.Trim(), toolName);
                if (File.Exists(candidate))
                {
                    resolvedPath = candidate;
                    return true;
                }
            }
            catch
            {
            }
        }

        resolvedPath = string.Empty;
        return false;
    }

    private static string GetSubdirectoryName()
    {
        if (OperatingSystem.IsWindows())
        {
            // Architectures other than Arm64 and X86, such as x64, fall to the default entry.
            return RuntimeInformation.ProcessArchitecture switch
            {
                Architecture.Arm64 => ResourceStrings.GetString1(),
                Architecture.X86 => ResourceStrings.GetString2(),
                _ => ResourceStrings.GetString3()
            };
        }

        if (OperatingSystem.IsMacOS())
        {
            return RuntimeInformation.ProcessArchitecture == Architecture.Arm64
                ? ResourceStrings.GetString5()
                : ResourceStrings.GetString4();
        }

        if (OperatingSystem.IsLinux())
        {
            return RuntimeInformation.ProcessArchitecture switch
            {
                Architecture.Arm64 => ResourceStrings.GetString6(),
                Architecture.X86 => ResourceStrings.GetString7(),
                _ => ResourceStrings.GetString8()
            };
        }

        // Operating systems other than Windows, macOS and Linux get a single fallback folder name.
        return ResourceStrings.GetString9();
    }

    private static void EnsureExecutableBit(string filePath)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            var currentMode = File.GetUnixFileMode(filePath);
            // Execute permission is added for user, group and others while the existing bits are
            // kept.
            var targetMode = currentMode |
                             UnixFileMode.UserExecute |
                             UnixFileMode.GroupExecute |
                             UnixFileMode.OtherExecute;
            // The file is only written when a bit actually changes. Any failure is ignored, so the
            // path is still returned even if it cannot be made executable.
            if (targetMode != currentMode)
            {
                File.SetUnixFileMode(filePath, targetMode);
            }
        }
        catch
        {
        }
    }
}
