/*
 * Collects candidate game install roots, first from Battle.net config files and then, on Windows
 * only, from registry values under the current user and local machine hives. Candidates are kept
 * in discovery order, with blank entries and case-insensitive duplicates dropped, so config-file
 * results come first.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using JalveLix.Core.Addon;

namespace JalveLix.App;

internal static class WindowsInstallPathProbe
{
    private static readonly string[] RegistryPaths =
    {
        @"SOFTWARE\WOW6432Node\Blizzard Entertainment\World of Warcraft",
        @"SOFTWARE\Blizzard Entertainment\World of Warcraft",
        @"SOFTWARE\WOW6432Node\Blizzard Entertainment\Battle.net",
        @"SOFTWARE\Blizzard Entertainment\Battle.net",
    };

    public static IReadOnlyList<string> FindForeverRoots()
    {
        var roots = new List<string>();
        AddUnique(roots, GameInstallLocator.ProbeConfigFiles(GameInstallLocator.DefaultBattleNetConfigFiles()));
        if (OperatingSystem.IsWindows())
        {
            AddUnique(roots, ReadRegistryRoots());
        }

        return roots;
    }

    private static IEnumerable<string> ReadRegistryRoots()
    {
        var roots = new List<string>();
        // Each hive is tried with all four paths, 32-bit view entries first, giving up to eight
        // keys.
        foreach (RegistryKey key in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            foreach (string path in RegistryPaths)
            {
                try
                {
                    using RegistryKey? node = key.OpenSubKey(path);
                    if (node is null)
                    {
                        continue;
                    }

                    foreach (string name in node.GetValueNames())
                    {
                        // Only string values are inspected; numbers and binary data are skipped.
                        if (node.GetValue(name) is not string value)
                        {
                            continue;
                        }

                        AddUnique(roots, GameInstallLocator.ExtractForeverInstallPaths(value));

                        // A value may be a log folder instead of an install path, so its game root
                        // is derived and kept only when its name looks like an install.
                        string? logParent = AddonInstaller.TryGameRootFromLogFolder(value);
                        if (!string.IsNullOrWhiteSpace(logParent)
                            && GameInstallLocator.LooksLikeForeverInstallName(logParent))
                        {
                            AddUnique(roots, new[] { logParent });
                        }
                    }
                }
                catch (Exception)
                {
                    // Continue scanning; other registry roots may succeed.
                }
            }
        }

        return roots;
    }

    private static void AddUnique(
        List<string> roots,
        IEnumerable<string> candidates)
    {
        foreach (string candidate in candidates)
        {
            // Comparison ignores case, so "C:\Games" and "c:\games" count as one root; the first
            // spelling seen is kept.
            if (string.IsNullOrWhiteSpace(candidate)
                || roots.Exists(existing => existing.Equals(
                    candidate,
                    StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            roots.Add(candidate);
        }
    }
}
