/*
 * Turns launch at sign-in on or off with a "JalveLix" value under the current user's Run key, and
 * reports whether that value exists.
 */
using System;
using System.IO;
using JalveLix.Core.Settings;
using Microsoft.Win32;

namespace JalveLix.App;

public static class WindowsStartup
{
    private const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "JalveLix";

    public static void SetEnabled(bool enabled)
    {
        using RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath, true)
            ?? Registry.CurrentUser.CreateSubKey(KeyPath)!;
        if (key is null)
        {
            return;
        }

        if (enabled)
        {
            string path = Environment.ProcessPath
                ?? Path.Combine(AppContext.BaseDirectory, "JalveLix.exe");
            // The path is quoted so a folder with spaces is read as one command.
            key.SetValue(ValueName, $"\"{path}\"");
        }
        else if (key.GetValue(ValueName) is not null)
        {
            key.DeleteValue(ValueName);
        }
    }

    public static bool IsEnabled()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(KeyPath);
        // Only presence is checked; a value pointing at another path still counts as enabled.
        return key?.GetValue(ValueName) is not null;
    }
}
