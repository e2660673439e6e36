using System;
using System.IO;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32;

namespace InstallerStub;

/// <summary>
/// Запись и проверка раздела реестра для программ и компонентов (удаление работает и при обновлении версии).
/// </summary>
[SupportedOSPlatform("windows")]
internal static class InstallRegistry
{
    private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// Сравнить версии (формат "1.2.3" или произвольный). Возвращает: -1 если a &lt; b, 0 если равны, 1 если a &gt; b.
    /// </summary>
    public static int CompareVersions(string a, string b)
    {
        // Empty or blank versions count as "0.0.0", so a missing version is never greater than a
        // real one.
        if (string.IsNullOrWhiteSpace(a)) a = "0.0.0";
        if (string.IsNullOrWhiteSpace(b)) b = "0.0.0";
        var pa = ParseVersion(a);
        var pb = ParseVersion(b);
        for (int i = 0; i < 3; i++)
        {
            var c = pa[i] - pb[i];
            if (c != 0) return c < 0 ? -1 : 1;
        }
        return 0;
    }

    private static int[] ParseVersion(string v)
    {
        var parts = v.Trim().Split('.');
        // Missing or non-numeric parts become 0, so "2.x" parses as 2.0.0 and "abc" as 0.0.0.
        return new[]
        {
            parts.Length > 0 && int.TryParse(parts[0], out var a) ? a : 0,
            parts.Length > 1 && int.TryParse(parts[1], out var b) ? b : 0,
            parts.Length > 2 && int.TryParse(parts[2], out var c) ? c : 0
        };
    }

    public static string GetUninstallKeyName(string appName)
    {
        // Only letters and digits are kept, so "My App 2!" gives "InstallerStub_MyApp2"; names
        // with none of them all share "InstallerStub_App".
        if (string.IsNullOrWhiteSpace(appName))
            return "InstallerStub_App";
        var safe = new StringBuilder();
        foreach (var c in appName)
        {
            if (char.IsLetterOrDigit(c)) safe.Append(c);
        }
        return safe.Length > 0 ? "InstallerStub_" + safe.ToString() : "InstallerStub_App";
    }

    /// <summary>
    /// Есть ли установленное приложение (ключ Uninstall) с этим манифестом.
    /// Возвращает путь установки (InstallLocation), если папка и главный исполняемый файл существуют.
    /// </summary>
    public static string? GetExistingInstallPath(Manifest manifest)
    {
        var keyName = GetUninstallKeyName(manifest.AppName);
        var path = Path.Combine(UninstallPath, keyName);
        // Opened under HKLM, so this reads the machine-wide entry.
        using var key = Registry.LocalMachine.OpenSubKey(path);
        if (key == null) return null;
        var loc = key.GetValue("InstallLocation") as string;
        if (string.IsNullOrWhiteSpace(loc)) return null;
        if (!Directory.Exists(loc)) return null;
        var mainExe = Path.Combine(loc, manifest.MainExe);
        // A registry entry whose folder or main executable has gone is treated as not installed.
        return File.Exists(mainExe) ? loc : null;
    }

    /// <summary>
    /// Версия из ключа реестра (ключ = имя приложения). Ключ может видеть «программы и компоненты».
    /// </summary>
    public static string? GetInstalledVersion(Manifest manifest)
    {
        var keyName = GetUninstallKeyName(manifest.AppName);
        var path = Path.Combine(UninstallPath, keyName);
        using var key = Registry.LocalMachine.OpenSubKey(path);
        if (key == null) return null;
        return (key.GetValue("DisplayVersion") as string)?.Trim();
    }

    /// <summary>
    /// Убрать ключ при удалении/откате установки.
    /// </summary>
    public static void RemoveUninstallKey(Manifest manifest)
    {
        var keyName = GetUninstallKeyName(manifest.AppName);
        try { Registry.LocalMachine.DeleteSubKeyTree(Path.Combine(UninstallPath, keyName), throwOnMissingSubKey: false); }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Найти в реестре приложение, установленное этой заглушкой (UninstallString содержит путь к стабу).
    /// Возвращает первый найденный ключ с InstallLocation, либо null.
    /// </summary>
    public static (string? InstallLocation, string? DisplayName, string SubKeyName)? FindByStubExe(string? stubExePath)
    {
        if (string.IsNullOrWhiteSpace(stubExePath)) return null;
        var fullStub = Path.GetFullPath(stubExePath);
        try
        {
            using var uninstall = Registry.LocalMachine.OpenSubKey(UninstallPath);
            if (uninstall == null) return null;
            foreach (var subKeyName in uninstall.GetSubKeyNames())
            {
                // The prefix limits the scan to entries this stub wrote.
                if (!subKeyName.StartsWith("InstallerStub_", StringComparison.OrdinalIgnoreCase))
                    continue;
                using var key = uninstall.OpenSubKey(subKeyName);
                if (key == null) continue;
                var uninstallString = key.GetValue("UninstallString") as string;
                if (string.IsNullOrWhiteSpace(uninstallString)) continue;
                // The stub path is taken as the text between the first two quotes, matching the
                // quoted form written by WriteUninstallKey.
                var start = uninstallString.IndexOf('"');
                if (start < 0) continue;
                var end = uninstallString.IndexOf('"', start + 1);
                if (end < 0) continue;
                var exePath = uninstallString.Substring(start + 1, end - start - 1).Trim();
                try
                {
                    // A path that GetFullPath rejects throws and the entry is skipped by the inner
                    // catch.
                    if (!Path.GetFullPath(exePath).Equals(fullStub, StringComparison.OrdinalIgnoreCase))
                        continue;
                    var loc = key.GetValue("InstallLocation") as string;
                    var name = key.GetValue("DisplayName") as string;
                    // The first matching entry wins; InstallLocation and DisplayName may still be
                    // null.
                    return (loc, name, subKeyName);
                }
                catch { /* invalid path in reg */ }
            }
        }
        catch { /* reg access */ }
        return null;
    }

    /// <summary>
    /// Удалить ключ по имени подраздела (для случая, когда приложение уже удалено).
    /// </summary>
    public static void RemoveUninstallKeyBySubKeyName(string? subKeyName)
    {
        if (string.IsNullOrWhiteSpace(subKeyName)) return;
        try
        {
            Registry.LocalMachine.DeleteSubKeyTree(Path.Combine(UninstallPath, subKeyName), throwOnMissingSubKey: false);
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Записать ключ в реестр, копируя стаб в папку установки как Uninstall.exe.
    /// </summary>
    public static void WriteUninstallKey(string installLocation, Manifest manifest, string stubExePath)
    {
        var keyName = GetUninstallKeyName(manifest.AppName);
        var uninstallExe = Path.Combine(installLocation, "Uninstall.exe");

        // Copying is skipped when the stub already runs as this Uninstall.exe, since a file cannot
        // be copied onto itself.
        if (!Path.GetFullPath(stubExePath).Equals(Path.GetFullPath(uninstallExe), StringComparison.OrdinalIgnoreCase))
            File.Copy(stubExePath, uninstallExe, overwrite: true);

        var uninstallString = $"\"{uninstallExe}\" /uninstall";
        // Trailing separators are removed so InstallLocation is stored in one form regardless of
        // how the path was typed.
        var normalizedInstall = installLocation.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        using var regKey = Registry.LocalMachine.CreateSubKey(Path.Combine(UninstallPath, keyName), true);
        // Creating a key under HKLM needs write access there; without it this throws, and the
        // caller ignores that.
        if (regKey == null) return;

        regKey.SetValue("DisplayName", manifest.AppName);
        regKey.SetValue("InstallLocation", normalizedInstall);
        regKey.SetValue("UninstallString", uninstallString);
        // A blank version is stored as "0.0.0", the same value CompareVersions assumes for it.
        regKey.SetValue("DisplayVersion", string.IsNullOrWhiteSpace(manifest.Version) ? "0.0.0" : manifest.Version.Trim());
        regKey.SetValue("NoModify", 1, RegistryValueKind.DWord);
        regKey.SetValue("NoRepair", 1, RegistryValueKind.DWord);

        string? displayIcon = null;
        if (!string.IsNullOrWhiteSpace(manifest.IconPath))
        {
            var iconFull = Path.Combine(normalizedInstall, manifest.IconPath);
            if (File.Exists(iconFull))
                displayIcon = iconFull + ",0";
        }

        // Значок в «Программах и компонентах» как у ярлыка: иконка из MainExe, если не задана отдельно
        if (string.IsNullOrEmpty(displayIcon))
        {
            var mainExeFull = Path.Combine(normalizedInstall, manifest.MainExe);
            if (File.Exists(mainExeFull))
                displayIcon = mainExeFull;
        }

        if (!string.IsNullOrEmpty(displayIcon))
            regKey.SetValue("DisplayIcon", displayIcon);
    }
}
