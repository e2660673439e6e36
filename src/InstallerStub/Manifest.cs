/*
 * Holds the package settings the installer reads: name, version, main executable and icon relative
 * to the install folder, shortcut and run-after-install flags.
 */
using System;

namespace InstallerStub;

/// <summary>
/// Манифест упакованного приложения.
/// </summary>
public sealed class Manifest
{
    public string AppName { get; set; } = "";
    public string? Version { get; set; }
    public bool CreateDesktopShortcut { get; set; } = true;
    public bool RunAfterInstall { get; set; }
    public string MainExe { get; set; } = "";
    public string? IconPath { get; set; }
}
