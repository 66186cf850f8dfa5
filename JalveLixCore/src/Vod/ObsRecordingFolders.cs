/*
 * Collects OBS recording folders by reading each profile subfolder's basic.ini through the given
 * IFileSystem and taking every RecFilePath value, in the order found, skipping blanks and
 * case-insensitive repeats.
 */
using JalveLix.Core.IO;

namespace JalveLix.Core.Vod;

/// <summary>Reads OBS's recording folders from its profiles.</summary>
public static class ObsRecordingFolders
{
    /// <summary>
    /// Every <c>RecFilePath</c> in <c>profiles/*/basic.ini</c>, each once. A missing profiles
    /// folder, or an unreadable profile, gives none.
    /// </summary>
    public static IReadOnlyList<string> FromProfileDirectory(IFileSystem files, string profilesDir)
    {
        var folders = new List<string>();
        if (!files.DirectoryExists(profilesDir))
            return folders;
        foreach (var profile in files.EnumerateDirectories(profilesDir))
        {
            var ini = files.Combine(profile, "basic.ini");
            if (!files.FileExists(ini))
                continue;
            string text;
            try { text = files.ReadText(ini); }
            catch (Exception) { continue; }
            // Splitting on '\n' leaves any '\r' at line ends, which the Trim calls remove; the ini
            // section a key sits in is not checked.
            foreach (var line in text.Split('\n'))
            {
                var eq = line.IndexOf('=');
                // The key matches ignoring case and surrounding spaces, so " recfilepath = D:\rec"
                // yields "D:\rec".
                if (eq < 0 || !line[..eq].Trim().Equals("RecFilePath", StringComparison.OrdinalIgnoreCase))
                    continue;
                var folder = line[(eq + 1)..].Trim();
                if (folder.Length > 0 && !folders.Contains(folder, StringComparer.OrdinalIgnoreCase))
                    folders.Add(folder);
            }
        }
        return folders;
    }
}
