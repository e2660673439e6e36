/*
 * Window shown when the app is already installed. On load it fades in, asks a web endpoint for the
 * latest version and shows the Update button only if the manifest version compares lower. Update
 * stops a running copy of the main exe, redeploys the temp zip through Deployment, then refreshes
 * the desktop shortcut and uninstall registry entry. Uninstall hands off to Uninstall.exe in the
 * install folder and closes. _exePathAfterUpdate is set by Update_Click and read later by
 * RunAfterUpdate_Click.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace InstallerStub;

/// <summary>
/// Окно, когда приложение уже установлено: Обновить (если есть новая версия), Удалить, Закрыть.
/// </summary>
public partial class UninstallWindow : Window
{
    private const string GetLastVersionUrl = "https://updates.example/download/win/get-last-version.php";
    /// <summary>
    /// Used as the HttpClient timeout, so an unreachable server fails the check within six seconds
    /// instead of the default.
    /// </summary>
    private static readonly TimeSpan VersionCheckTimeout = TimeSpan.FromSeconds(6);

    private readonly string _installPath;
    private string? _exePathAfterUpdate;

    public UninstallWindow(string installPath)
    {
        InitializeComponent();
        // A null path becomes empty, which Update_Click rejects through its IsNullOrWhiteSpace
        // check.
        _installPath = installPath ?? "";
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        var manifest = App.Manifest;
        if (manifest is not null)
        {
            Title = $"Удаление — {manifest.AppName}";
            TitleText.Text = $"«{manifest.AppName}» уже установлена";
            SubtitleText.Text = "Проверка обновлений…";
        }
        PathText.Text = $"Папка: {_installPath}";

        var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(350))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        RootBorder.BeginAnimation(OpacityProperty, fadeIn);

        bool updateAvailable = false;
        try
        {
            // After ConfigureAwait(false) the rest of this method may run off the UI thread, which
            // is why the final UI changes go through Dispatcher.Invoke.
            var lastVersion = await FetchLatestVersionAsync().ConfigureAwait(false);
            var current = manifest?.Version?.Trim();
            // No update is offered unless both versions are non-empty and the installed one is
            // strictly lower.
            updateAvailable = !string.IsNullOrEmpty(lastVersion) && !string.IsNullOrEmpty(current) &&
                CompareVersions(current, lastVersion) < 0;
        }
        catch
        {
            // API недоступен — кнопка обновления скрыта
        }

        var subtitleText = updateAvailable
            ? "Доступна новая версия. Обновите или удалите программу с компьютера."
            : "Установлена актуальная версия. Удалите программу при необходимости.";
        Dispatcher.Invoke(() =>
        {
            SubtitleText.Text = subtitleText;
            UpdateButton.Visibility = updateAvailable ? Visibility.Visible : Visibility.Collapsed;
        });
    }

    private static async Task<string?> FetchLatestVersionAsync()
    {
        using var client = new System.Net.Http.HttpClient { Timeout = VersionCheckTimeout };
        var response = await client.GetAsync(GetLastVersionUrl).ConfigureAwait(false);
        // A non-success status throws here and is handled by the catch in OnLoaded.
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        // A body without a "latest" property yields null, which counts as no update.
        if (doc.RootElement.TryGetProperty("latest", out var el))
            return el.GetString()?.Trim();
        return null;
    }

    /// <summary>1 — a &gt; b, 0 — равны, -1 — a &lt; b.</summary>
    private static int CompareVersions(string a, string b)
    {
        // Blank inputs rank lowest: two blanks are equal, and a blank is lower than any non-blank
        // version.
        if (string.IsNullOrWhiteSpace(a)) return string.IsNullOrWhiteSpace(b) ? 0 : -1;
        if (string.IsNullOrWhiteSpace(b)) return 1;
        var pa = ParseVersionParts(a);
        var pb = ParseVersionParts(b);
        for (var i = 0; i < 3; i++)
        {
            var ai = i < pa.Length ? pa[i] : 0;
            var bi = i < pb.Length ? pb[i] : 0;
            if (ai != bi) return ai.CompareTo(bi);
        }
        return 0;
    }

    private static int[] ParseVersionParts(string v)
    {
        var parts = v.Trim().Split('.');
        var result = new int[Math.Min(3, parts.Length)];
        for (var i = 0; i < result.Length; i++)
            if (int.TryParse(parts[i].Trim(), out var n) && n >= 0) result[i] = n;
        return result;
    }

    private void RootBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        // Walks up from the clicked element; if it is inside a button, text box or check box the
        // click belongs to that control and the window is not dragged.
        for (var d = e.OriginalSource as DependencyObject; d is not null; d = VisualTreeHelper.GetParent(d))
        {
            if (d is System.Windows.Controls.Primitives.ButtonBase || d is System.Windows.Controls.TextBox || d is System.Windows.Controls.CheckBox)
                return;
        }
        DragMove();
    }

    private void CloseWindow_Click(object sender, RoutedEventArgs e) => Close();

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void RunAfterUpdate_Click(object sender, RoutedEventArgs e)
    {
        // The exe is started through the shell only if it exists; start failures are ignored and
        // the window closes either way.
        if (!string.IsNullOrEmpty(_exePathAfterUpdate) && File.Exists(_exePathAfterUpdate))
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_exePathAfterUpdate) { UseShellExecute = true });
            }
            catch { /* ignored */ }
        }
        Close();
    }

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        var manifest = App.Manifest;
        var tempZip = App.TempZipPath;
        // The update reinstalls from the extracted temp zip, so it cannot proceed without the
        // manifest, that zip and a target folder.
        if (manifest is null || string.IsNullOrEmpty(tempZip) || !File.Exists(tempZip) || string.IsNullOrWhiteSpace(_installPath))
        {
            MessageBox.Show("Ошибка: данные установщика или путь недоступны.", Title, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        UpdateButton.IsEnabled = false;
        UninstallButton.IsEnabled = false;
        PathBorder.Visibility = Visibility.Collapsed;
        ProgressCard.Visibility = Visibility.Visible;
        StatusText.Text = "Подготовка…";
        ProgressBar.Value = 0;
        // Yields once so the UI can render the progress card before the install work starts.
        await Task.Yield();

        try
        {
            _exePathAfterUpdate = Path.Combine(Deployment.InstallPath, manifest.MainExe);

            // Stops any running copy of the main exe in the install folder before InstallAsync
            // writes into that folder.
            TryCloseRunningApp(Path.Combine(_installPath, manifest.MainExe));
            await Deployment.InstallAsync(tempZip, _installPath);

            StatusText.Text = "Обновление ярлыка…";
            // The shortcut is only recreated when the main exe exists after install.
            if (File.Exists(_exePathAfterUpdate))
            {
                var iconPath = manifest.IconPath != null
                    ? Path.Combine(Deployment.InstallPath, manifest.IconPath)
                    : null;
                ShortcutHelper.CreateDesktopShortcut(_exePathAfterUpdate, manifest.AppName, iconPath);
            }

            // Registry failures are swallowed so they do not turn a finished update into an error;
            // the stub path falls back to the current process path, then to empty.
            try { InstallRegistry.WriteUninstallKey(Deployment.InstallPath, manifest, App.StubExePath ?? Environment.ProcessPath ?? ""); } catch { }

            ProgressBar.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty, new DoubleAnimation(ProgressBar.Value, 100, TimeSpan.FromMilliseconds(250)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
            StatusText.Text = "Обновление завершено успешно.";
            ButtonsPanel.Visibility = Visibility.Collapsed;
            DonePanel.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            // Restores the buttons and path view so the user can retry or uninstall.
            StatusText.Text = $"Ошибка: {ex.Message}";
            UpdateButton.IsEnabled = true;
            UninstallButton.IsEnabled = true;
            ProgressCard.Visibility = Visibility.Collapsed;
            PathBorder.Visibility = Visibility.Visible;
            MessageBox.Show($"Ошибка обновления: {ex.Message}", Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static void TryCloseRunningApp(string exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
            return;
        var fullPath = Path.GetFullPath(exePath);
        // Processes are found by name first, then filtered by full path below, so same-named
        // programs elsewhere are left running.
        var processName = Path.GetFileNameWithoutExtension(exePath);
        try
        {
            var processes = System.Diagnostics.Process.GetProcessesByName(processName);
            foreach (var proc in processes)
            {
                try
                {
                    // MainModule can throw for processes this one cannot inspect; the inner catch
                    // skips that process and continues.
                    string? procPath = proc.MainModule?.FileName;
                    if (string.IsNullOrEmpty(procPath))
                        continue;
                    if (string.Equals(Path.GetFullPath(procPath), fullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        proc.Kill();
                        // Waits at most five seconds for each killed process to exit.
                        proc.WaitForExit(5000);
                    }
                }
                catch { /* ignored */ }
                finally { proc.Dispose(); }
            }
        }
        catch { /* ignored */ }
    }

    private async void Uninstall_Click(object sender, RoutedEventArgs e)
    {
        if (App.Manifest is null) return;
        UninstallButton.IsEnabled = false;
        try
        {
            // Uninstall.exe from the install folder is started with "/uninstall" and this window
            // closes; if the start throws, the button is re-enabled and the error is shown.
            var uninstallPath = Path.Combine(Deployment.InstallPath, "Uninstall.exe");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uninstallPath)
            {
                ArgumentList = { "/uninstall" },
                UseShellExecute = true
            });
            Close();
        }
        catch (Exception ex)
        {
            UninstallButton.IsEnabled = true;
            MessageBox.Show($"Ошибка удаления: {ex.Message}", Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
