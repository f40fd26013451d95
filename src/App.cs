using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace FensaRio.Windows;

public partial class App : Application
{
    private const string ActivationEvent = "Local\\FensaRioVPN.Desktop.ShowWindow";

    private Mutex? instance;
    private EventWaitHandle? activationSignal;
    private RegisteredWaitHandle? activationWait;

    /// <summary>An installer to start once the application has exited;
    /// null when there is none.</summary>
    internal string? PendingSetup { get; set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Hand-off path: checks a downloaded archive against its release
        // metadata and reports the result through the exit code.
        if (e.Args is ["--verify-release", var metadataPath, var archive])
        {
            try
            {
                var info = JsonSerializer.Deserialize<ReleaseInfo>(File.ReadAllBytes(metadataPath), Updates.Json);
                Updates.Verify(info);
                using var stream = File.OpenRead(archive);
                // Lower-case hex so the comparison with info.Sha256 is exact and ordinal.
                var actual = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
                // stream.Length is the length of the file on disk, compared with the size in the
                // metadata.
                Shutdown(info.Size == stream.Length && actual == info.Sha256 ? 0 : 1);
            }
            catch
            {
                Shutdown(1);
            }
            return;
        }

        // Developer path (see PreviewCheck.cs). Handled before the
        // single-instance setup so it does not fight a running client.
        if (e.Args is ["--self-check", var previewPath])
        {
            // Without this the app could close on its own before the check returns its exit code.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Shutdown(PreviewCheck.Run(previewPath));
            return;
        }

        if (e.Args is ["--check-window-motion", var motionMetricsPath])
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Shutdown(PreviewCheck.RunWindowMotion(motionMetricsPath));
            return;
        }

        // The first process owns the mutex for its whole life; it is released only in OnExit.
        instance = new Mutex(true, "Local\\FensaRioVPN.Desktop", out var isFirstInstance);
        if (!isFirstInstance)
        {
            // A second launch just signals the first to show its window, then exits.
            if (EventWaitHandle.TryOpenExisting(ActivationEvent, out var existingSignal))
            {
                using (existingSignal)
                {
                    existingSignal.Set();
                }
            }
            else
            {
                // An older build without activation support owns the mutex.
                MessageBox.Show("FensaRio VPN уже запущен.", "FensaRio VPN",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }

            Shutdown();
            return;
        }

        // Auto-reset, so each Set wakes exactly one wait and repeated launches each restore the
        // window.
        activationSignal = new EventWaitHandle(false, EventResetMode.AutoReset, ActivationEvent);
        var window = new MainWindow();
        MainWindow = window;
        window.Show();

        // The callback runs on a pool thread, so the window is reached through the Dispatcher.
        activationWait = ThreadPool.RegisterWaitForSingleObject(activationSignal, (_, _) =>
        {
            Dispatcher.BeginInvoke(window.RestoreFromTray);
        }, null, Timeout.Infinite, executeOnlyOnce: false);
    }

    /// <summary>
    /// Handles are released before the installer starts so a new instance of the app can take the
    /// mutex.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        activationWait?.Unregister(null);
        activationSignal?.Dispose();
        instance?.Dispose();
        // Start the staged installer only once this process is fully out of
        // the way; null when the user did not choose to update.
        if (PendingSetup is { } setup)
        {
            try
            {
                Process.Start(new ProcessStartInfo(setup) { UseShellExecute = true })?.Dispose();
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // The installer is kept; the user can open it by hand.
                MessageBox.Show(
                    $"Windows не открыл установщик (код {ex.NativeErrorCode}).",
                    "FensaRio VPN");
            }
        }
        base.OnExit(e);
    }
}
