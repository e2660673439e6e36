using System;
using System.IO;

namespace InstallerStub;

/// <summary>
/// Ярлык приложения на рабочем столе (Windows Script Host через COM).
/// </summary>
internal static class ShortcutHelper
{
    public static string DesktopShortcutPath(string name) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name + ".lnk");

    /// <summary>
    /// Returns false instead of throwing on any failure, including a system without WScript.Shell.
    /// Update_Click ignores the result.
    /// </summary>
    public static bool CreateDesktopShortcut(string exePath, string name, string? iconPath)
    {
        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null) return false;
            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic link = shell.CreateShortcut(DesktopShortcutPath(name));
            link.TargetPath = exePath;
            link.WorkingDirectory = Path.GetDirectoryName(exePath);
            // A missing icon file is not stored, leaving the icon the shell picks for the target.
            if (!string.IsNullOrEmpty(iconPath) && File.Exists(iconPath)) link.IconLocation = iconPath;
            link.Save();
            return true;
        }
        catch
        {
            return false;
        }
    }
}
