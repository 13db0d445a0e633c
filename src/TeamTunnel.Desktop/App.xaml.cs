/*
 * Starts the application in one of three modes, chosen by the first command-line argument. The
 * offline-check mode writes a PASS/FAIL report, and the preview mode renders the main window's
 * content to a 480-pixel-wide PNG; both set the exit code and return before any window is shown.
 * Normal mode validates the administrator launch, shows the main window and attaches a tray icon.
 * Exit requests from the window, the tray and session end all share one pending exit task.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

namespace TeamTunnel.Desktop;

public partial class App : Application
{
    /// <summary>
    /// Null when tray creation failed or after the tray has been disposed.
    /// </summary>
    private TrayController? _tray;
    /// <summary>
    /// The exit attempt currently in progress; null when none is running or the last one failed.
    /// </summary>
    private Task<bool>? _exitTask;
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args.Length > 0 && e.Args[0] == "--verify-offline")
        {
            try
            {
                // Exactly two arguments with an absolute report path are required; anything else
                // is reported as a failure.
                if (e.Args.Length != 2 || !Path.IsPathFullyQualified(e.Args[1]))
                {
                    throw new ArgumentException("--verify-offline 需要一个绝对报告文件路径。");
                }
                var names = OfflineDesktopChecks.Run();
                Directory.CreateDirectory(Path.GetDirectoryName(e.Args[1])!);
                File.WriteAllLines(e.Args[1], names.Select(name => "PASS: " + name));
                Shutdown(0);
            }
            catch (Exception ex)
            {
                // A FAIL line is written only when the path itself is usable; otherwise only exit
                // code 1 signals the failure.
                if (e.Args.Length == 2 && Path.IsPathFullyQualified(e.Args[1]))
                {
                    File.WriteAllText(e.Args[1], "FAIL: " + ex.Message);
                }
                Shutdown(1);
            }
            return;
        }
        if (e.Args.Length > 0 && (e.Args[0] == "--render-preview" || e.Args[0] == "--render-preview-expanded" || e.Args[0] == "--render-preview-uninstalled"))
        {
            try
            {
                if (e.Args.Length != 2 || !Path.IsPathFullyQualified(e.Args[1]))
                {
                    throw new ArgumentException("--render-preview 需要一个绝对 PNG 文件路径。");
                }
                var previewWindow = new MainWindow(true, e.Args[0] == "--render-preview-expanded", false, e.Args[0] == "--render-preview-uninstalled");
                var element = (FrameworkElement)previewWindow.Content!;
                // The content is detached from the window so it can be laid out and rendered on
                // its own. The window's resources are copied onto it so its resource lookups still
                // resolve.
                previewWindow.Content = null;
                element.Resources = previewWindow.Resources;
                element.Measure(new Size(480, double.PositiveInfinity));
                // Height is the rounded-up desired height, capped at 1400; a desired 1523.2
                // becomes 1524 and is then cut to 1400, so taller content is cropped.
                var height = Math.Min(1400, (int)Math.Ceiling(element.DesiredSize.Height));
                element.Arrange(new Rect(0, 0, 480, height));
                element.UpdateLayout();
                // At 96 DPI, one device-independent unit maps to one pixel, so the bitmap matches
                // the 480-wide layout exactly.
                var bitmap = new RenderTargetBitmap(480, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                bitmap.Render(element);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                Directory.CreateDirectory(Path.GetDirectoryName(e.Args[1])!);
                using var stream = File.Create(e.Args[1]);
                encoder.Save(stream);
                Shutdown(0);
            }
            catch
            {
                Shutdown(1);
            }
            return;
        }
        bool administrator;
        try
        {
            // Invalid launch arguments throw, which leads to a warning and exit code 1 without
            // showing a window.
            administrator = AdministratorLaunch.ValidateInvocation(
                e.Args,
                AdministratorLaunch.CurrentUserId,
                AdministratorLaunch.IsAdministrator);
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                exception.Message,
                "TeamTunnel",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            Shutdown(1);
            return;
        }
        var window = new MainWindow(false, false, administrator);
        MainWindow = window;
        window.ExitRequested += RequestExit;
        window.Show();
        try
        {
            _tray = new TrayController(window.RestoreFromTray, RequestExit);
            window.EnableTray(_tray.SetStatus);
        }
        catch
        {
            // _tray is still null if the constructor threw, and is disposed if EnableTray threw;
            // the window stays open either way.
            _tray?.Dispose();
            _tray = null;
            window.ReportTrayFailure();
        }
    }

    private async void RequestExit()
    {
        // A failed exit is shown instead of lost; the next request starts a new attempt.
        try { await ExitApplicationAsync(); }
        catch (Exception exception)
        {
            MessageBox.Show("退出未完成：" + exception.Message, "TeamTunnel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async Task ExitApplicationAsync()
    {
        // A second request while an attempt is pending awaits that same task instead of starting
        // another.
        var pending = _exitTask ??= ExitApplicationCoreAsync();
        // When the window refuses to exit or the attempt throws, the task is cleared so a later
        // request can try again. It is only cleared if no newer attempt has replaced it.
        var exited = false;
        try { exited = await pending; }
        finally
        {
            if (!exited && ReferenceEquals(_exitTask, pending)) _exitTask = null;
        }
    }

    private async Task<bool> ExitApplicationCoreAsync()
    {
        // When the window declines to exit, nothing is disposed and no shutdown happens.
        if (MainWindow is MainWindow window && !await window.ExitAsync())
        {
            return false;
        }
        _tray?.Dispose();
        _tray = null;
        Shutdown();
        return true;
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        var exit = ExitApplicationAsync();
        // A nested dispatcher frame blocks here until the exit finishes while still pumping UI
        // work, so the exit's own continuations can run on this thread.
        if (!exit.IsCompleted)
        {
            var frame = new System.Windows.Threading.DispatcherFrame();
            exit.ContinueWith(
                _ => frame.Continue = false,
                TaskScheduler.Default);
            System.Windows.Threading.Dispatcher.PushFrame(frame);
        }

        base.OnSessionEnding(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The null check makes this safe after ExitApplicationCoreAsync has already disposed the
        // tray.
        _tray?.Dispose();
        _tray = null;
        base.OnExit(e);
    }
}
