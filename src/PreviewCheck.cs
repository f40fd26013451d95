using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace FensaRio.Windows;

/// <summary>Developer checks run from the command line; each returns the process exit code.</summary>
internal static class PreviewCheck
{
    /// <summary>--self-check: renders the real main window at its own size to a PNG.</summary>
    public static int Run(string previewPath)
    {
        // Every failure ends as exit code 1, with its message on standard error.
        try
        {
            // The window is never shown, so OnContentRendered never runs: no tray, no network and
            // no video.
            var window = new MainWindow();
            // The window is never shown, so its content is laid out and rendered on its own.
            var content = (FrameworkElement)window.Content;
            // The window's own Width and Height set both the layout and the bitmap size.
            var size = new Size(window.Width, window.Height);
            content.Measure(size);
            content.Arrange(new Rect(size));
            content.UpdateLayout();
            // At 96 DPI, one pixel is one device-independent unit. Ceiling keeps fractional sizes
            // from being cut off.
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(content);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var file = File.Create(previewPath)) encoder.Save(file);
            // This really closes the window, since OnClosing only hides a visible one.
            window.Close();
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }

    /// <summary>
    /// --check-window-motion: flies a launch stage, lands it once the flight is done, and plays the
    /// background until a loop completes or 8 seconds pass; writes the measurements as JSON.
    /// </summary>
    public static int RunWindowMotion(string motionMetricsPath)
    {
        try
        {
            var background = new LoopingBackground();
            var started = Stopwatch.GetTimestamp();
            // Motion is forced on here, whatever the system setting.
            var stage = new LaunchStage(true, false, started, 0);
            var host = new Grid();
            host.Children.Add(background);
            host.Children.Add(stage);
            var window = new Window { Title = "FensaRio VPN", Width = 440, Height = 320, Content = host };
            var failed = false;
            background.PlaybackFailed += () => failed = true;
            window.Show();
            background.Open(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "background.mp4")));

            double flight = 0, landing = 0;
            long touchdown = 0;
            LaunchStage? landed = null;
            // PushFrame pumps messages on this thread without Application.Run, so rendering and
            // the timer both run. It returns once Continue is false.
            var frame = new DispatcherFrame();
            // Background priority lets rendering run ahead of each tick.
            var timer = new DispatcherTimer(TimeSpan.FromMilliseconds(15), DispatcherPriority.Background, (_, _) =>
            {
                // The flight ends on the first tick that sees its Progress at 1. The landed stage
                // then replaces it, sharing its start.
                if (landed is null && stage.Progress >= 1)
                {
                    flight = Stopwatch.GetElapsedTime(started).TotalSeconds;
                    touchdown = Stopwatch.GetTimestamp();
                    landed = new LaunchStage(true, true, started, touchdown);
                    host.Children.Remove(stage);
                    host.Children.Add(landed);
                }
                else if (landed is { Progress: >= 1 } && landing == 0)
                {
                    landing = Stopwatch.GetElapsedTime(touchdown).TotalSeconds;
                }
                // && binds tighter than ||, so this stops when both the landing and a loop are
                // done, or after 8 seconds either way.
                if (landing > 0 && background.CompletedLoops > 0 || Stopwatch.GetElapsedTime(started).TotalSeconds >= 8)
                    frame.Continue = false;
            }, window.Dispatcher);
            Dispatcher.PushFrame(frame);
            timer.Stop();

            var loops = background.CompletedLoops;
            background.Stop();
            window.Close();
            File.WriteAllText(motionMetricsPath, JsonSerializer.Serialize(
                new { flightSeconds = flight, landingSeconds = landing, completedLoops = loops, playbackFailed = failed },
                new JsonSerializerOptions { WriteIndented = true }));
            // A timeout leaves a measurement at zero, so the run fails here.
            return flight > 0 && landing > 0 && loops >= 1 && !failed ? 0 : 1;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }
}
