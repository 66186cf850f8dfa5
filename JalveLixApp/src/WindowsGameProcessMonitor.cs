/*
 * Checks whether any process with one of the configured names is running, trying the names in
 * order and stopping at the first one found.
 */
using System;
using System.Collections.Generic;
using JalveLix.Core.Watcher;
using System.Diagnostics;

namespace JalveLix.App;

public sealed class WindowsGameProcessMonitor : IGameProcessMonitor
{
    private readonly IReadOnlyList<string> _names;

    public WindowsGameProcessMonitor(IReadOnlyList<string> names)
    {
        _names = names;
    }

    public bool IsRunning()
    {
        foreach (string name in _names)
        {
            // GetProcessesByName expects the name without its extension, so "Game.EXE" becomes
            // "Game"; the extension test ignores case.
            string process = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? name[..^4]
                : name;
            Process[] found = Process.GetProcessesByName(process);
            // Only the count matters, so each handle is released before the result is checked.
            foreach (Process each in found)
            {
                each.Dispose();
            }

            if (found.Length > 0)
            {
                return true;
            }
        }

        // Also reached when the name list is empty.
        return false;
    }
}
