/*
 * Runs the install or update screen for the packaged application. When an update path is given,
 * OnLoaded switches the labels to update mode and queues Install_Click so the update starts
 * without a click; otherwise it waits for the user. Install_Click checks the target folder and the
 * extracted package held by App, then awaits Deployment.InstallAsync. After that it can create a
 * desktop shortcut, writes the uninstall registry entry and swaps the action button for Run and
 * Close. _exePath, set during the install, is what Run_Click later launches.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace InstallerStub;

/// <summary>
/// Окно установки и обновления: установка файлов, ярлык на рабочем столе, запись в реестр.
/// </summary>
public partial class InstallerWindow : Window
{
    private string? _installDir;
    /// <summary>
    /// Main executable under the target folder; used for the shortcut, for showing the Run button
    /// and by Run_Click.
    /// </summary>
    private string? _exePath;
    /// <summary>
    /// Copied from the manifest in OnLoaded; it decides whether the Run button appears after
    /// success.
    /// </summary>
    private bool _runAfterInstall;
    /// <summary>
    /// A non-empty value puts the window in update mode and is passed on to
    /// Deployment.InstallAsync.
    /// </summary>
    private readonly string? _updatePath;

    public InstallerWindow(string? updatePath = null)
    {
        InitializeComponent();
        _updatePath = updatePath;
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var manifest = App.Manifest;
        // Without a manifest the handler returns before any labels, paths or animation are set.
        if (manifest == null) return;

        // 350 ms fade from 0 to 1 with ease-out, used by both branches.
        var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(350)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };

        if (!string.IsNullOrEmpty(_updatePath))
        {
            Title = $"Обновление — {manifest.AppName}";
            TitleText.Text = $"Обновление {manifest.AppName}";
            SubtitleText.Text = "Замена файлов на новую версию…";
            PathBox.Text = Deployment.InstallPath;
            PathBox.IsEnabled = false;
            BrowseButton.Visibility = Visibility.Collapsed;
            ActionButton.Content = "Обновить";
            ShortcutCheck.IsChecked = manifest.CreateDesktopShortcut;
            _runAfterInstall = manifest.RunAfterInstall;
            RootBorder.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            // Posted at Loaded priority, so the install runs after this handler returns; the
            // action button is passed as the sender.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => Install_Click(ActionButton, new RoutedEventArgs())));
            return;
        }

        Title = $"Установка — {manifest.AppName}";
        TitleText.Text = $"Установка {manifest.AppName}";
        SubtitleText.Text = "Выберите папку и нажмите «Установить». Файлы будут скопированы на компьютер.";
        // The folder is taken from Deployment.InstallPath, and the box is read-only with Browse
        // hidden.
        PathBox.Text = Deployment.InstallPath;
        PathBox.IsEnabled = false;
        BrowseButton.Visibility = Visibility.Collapsed;
        ShortcutCheck.IsChecked = manifest.CreateDesktopShortcut;
        _runAfterInstall = manifest.RunAfterInstall;

        RootBorder.BeginAnimation(UIElement.OpacityProperty, fadeIn);
    }

    /// <summary>
    /// Only PathBox.Text changes here; Install_Click reads Deployment.InstallPath, not the box.
    /// </summary>
    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new Forms.FolderBrowserDialog
        {
            Description = "Выберите папку для установки",
            UseDescriptionForTitle = true,
            SelectedPath = PathBox.Text
        };
        if (dialog.ShowDialog() == Forms.DialogResult.OK)
            PathBox.Text = dialog.SelectedPath;
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        // A null or empty folder shows a warning and returns before any control is disabled.
        var path = Deployment.InstallPath;
        if (string.IsNullOrEmpty(path))
        {
            MessageBox.Show("Укажите папку установки.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var manifest = App.Manifest;
        var tempZip = App.TempZipPath;
        if (manifest == null || string.IsNullOrEmpty(tempZip) || !File.Exists(tempZip))
        {
            MessageBox.Show("Ошибка: данные установщика недоступны.", Title, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Inputs stay disabled while the install is awaited, so it cannot be started twice; only
        // the catch block enables them again.
        ActionButton.IsEnabled = false;
        PathBox.IsEnabled = false;
        ShortcutCheck.IsEnabled = false;
        StatusText.Text = "Подготовка…";
        ProgressBar.Value = 0;

        // Returns control to the dispatcher so the status text and progress reset are processed
        // before the install work begins.
        await System.Threading.Tasks.Task.Yield();

        try
        {
            _installDir = path;
            _exePath = Path.Combine(path, manifest.MainExe);

            StatusText.Text = "Проверка, остановка VPN и установка…";
            // Any exception here jumps to the catch block, which skips the shortcut and registry
            // steps.
            await Deployment.InstallAsync(tempZip, _updatePath);

            StatusText.Text = "Создание ярлыка…";
            var shortcutOk = false;
            // A shortcut is made only when the box is checked and the executable exists after the
            // install; otherwise shortcutOk stays false.
            if (ShortcutCheck.IsChecked == true && File.Exists(_exePath))
            {
                var iconPath = manifest.IconPath != null ? Path.Combine(path, manifest.IconPath) : null;
                shortcutOk = ShortcutHelper.CreateDesktopShortcut(_exePath, manifest.AppName, iconPath);
            }

            try
            {
                // Registry errors are swallowed, so success is still reported. The stub path falls
                // back from App.StubExePath to the current process path, then to an empty string.
                InstallRegistry.WriteUninstallKey(path, manifest, App.StubExePath ?? Environment.ProcessPath ?? "");
            }
            catch { }

            ProgressBar.BeginAnimation(RangeBase.ValueProperty, new DoubleAnimation(ProgressBar.Value, 100, TimeSpan.FromMilliseconds(250)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
            StatusText.Text = !string.IsNullOrEmpty(_updatePath) ? "Обновление завершено успешно." : "Установка завершена успешно.";
            if (shortcutOk) StatusText.Text += " Ярлык создан на рабочем столе.";
            else if (ShortcutCheck.IsChecked == true) StatusText.Text += " (Ярлык не удалось создать.)";

            ActionButton.Visibility = Visibility.Collapsed;
            // Run appears only when the manifest asks for it and the executable exists.
            if (_runAfterInstall && File.Exists(_exePath))
                RunButton.Visibility = Visibility.Visible;
            CloseButton.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Ошибка: " + ex.Message;
            ActionButton.IsEnabled = true;
            PathBox.IsEnabled = true;
            ShortcutCheck.IsEnabled = true;
            MessageBox.Show("Ошибка установки: " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void RootBorder_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ChangedButton != System.Windows.Input.MouseButton.Left)
            return;

        // Walks up the visual tree from the clicked element, so clicks on buttons, text boxes or
        // check boxes stay with the control and only the background drags the window.
        for (var element = e.OriginalSource as DependencyObject; element != null; element = VisualTreeHelper.GetParent(element))
        {
            if (element is ButtonBase || element is TextBox || element is CheckBox)
                return;
        }

        DragMove();
    }

    private void CloseWindow_Click(object sender, RoutedEventArgs e) => Close();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Run_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_exePath) && File.Exists(_exePath))
        {
            try
            {
                // Started through the shell. Launch errors are ignored, and the window closes
                // either way.
                Process.Start(new ProcessStartInfo(_exePath) { UseShellExecute = true });
            }
            catch { }
        }
        Close();
    }
}
