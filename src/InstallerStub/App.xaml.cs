using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Windows;
using Aurora.Vpn;

namespace InstallerStub;

/// <summary>
/// Запуск установщика: полезная нагрузка из собственного exe, затем установка, обновление или удаление.
/// </summary>
public partial class App : Application
{
    public static Manifest? Manifest { get; private set; }
    public static string? TempZipPath { get; private set; }
    public static string? StubExePath { get; private set; }

    /// <summary>
    /// Copies the payload appended to this exe into a temporary zip and reads manifest.json from
    /// it. Then it either uninstalls or opens the window that matches the installed state.
    /// </summary>
    private async void OnStartup(object sender, StartupEventArgs e)
    {
        StubExePath = Environment.ProcessPath;
        try
        {
            // A fresh GUID keeps concurrent runs from sharing one temporary file, and OnExit
            // deletes it.
            TempZipPath = Path.Combine(Path.GetTempPath(), "InstallerStub-" + Guid.NewGuid().ToString("N") + ".zip");
            using (var exe = File.OpenRead(StubExePath!))
            using (var zip = File.Create(TempZipPath))
                InstallerPayload.Extract(exe, zip);
            // Declared inside the try, the archive is closed when the block ends, so the zip is
            // not held open when later steps read TempZipPath.
            using var archive = ZipFile.OpenRead(TempZipPath);
            using var json = (archive.GetEntry("manifest.json") ?? throw new InvalidDataException("manifest_missing")).Open();
            Manifest = JsonSerializer.Deserialize<Manifest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidDataException("manifest_invalid");
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
        {
            // Only the four filtered exception types reach this dialog; any other startup error is
            // not caught here.
            MessageBox.Show("Данные установщика повреждены или отсутствуют: " + ex.Message, "Установка", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        if (e.Args.Contains("/uninstall"))
        {
            await UninstallAsync(Manifest);
            Shutdown();
            return;
        }
        var existing = InstallRegistry.GetExistingInstallPath(Manifest);
        // Null versions are passed as empty strings. An install older than the payload opens the
        // update path, and an equal or newer one opens the uninstall window.
        Window window = existing is null ? new InstallerWindow()
            : InstallRegistry.CompareVersions(InstallRegistry.GetInstalledVersion(Manifest) ?? "", Manifest.Version ?? "") < 0 ? new InstallerWindow(existing)
            : new UninstallWindow(existing);
        window.Show();
    }

    private static async System.Threading.Tasks.Task UninstallAsync(Manifest manifest)
    {
        var entry = InstallRegistry.FindByStubExe(StubExePath);
        if (entry is null)
        {
            MessageBox.Show("Программа не найдена среди установленных.", "Удаление", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var (location, name, subKeyName) = entry.Value;
        if (MessageBox.Show($"Удалить «{name ?? manifest.AppName}» с компьютера?", "Удаление", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            if (!string.IsNullOrWhiteSpace(location) && Directory.Exists(location))
            {
                await Deployment.StopVpnAsync();
                File.Delete(ShortcutHelper.DesktopShortcutPath(manifest.AppName));
                // This Uninstall.exe runs from the folder, so the folder is removed once it has exited.
                Process.Start(new ProcessStartInfo("cmd.exe", $"/c timeout /t 3 /nobreak >nul & rmdir /s /q \"{location}\"") { CreateNoWindow = true, UseShellExecute = false });
            }
            // The uninstall entry is removed even when the folder is blank or already gone, and
            // before the delayed rmdir has run.
            InstallRegistry.RemoveUninstallKeyBySubKeyName(subKeyName);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Ошибка удаления: " + ex.Message, "Удаление", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnExit(object sender, ExitEventArgs e)
    {
        // Errors are ignored. TempZipPath is set before extraction, so a partly written zip is
        // deleted too.
        try { if (TempZipPath is not null) File.Delete(TempZipPath); } catch { }
    }
}
