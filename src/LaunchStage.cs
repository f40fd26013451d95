/*
 * Draws a rocket as vector shapes, roaming above a planet's horizon and then easing down onto it.
 * All timing comes from Stopwatch timestamps passed in. The flight path is a function of time
 * since start. Once a touchdown timestamp is known, the landing progress blends the rocket from
 * where it was at touchdown to a resting spot on the planet. CompositionTarget.Rendering and a 60
 * Hz dispatcher timer both drive redraws through one frame counter, until the landing finishes or
 * the element unloads.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace FensaRio.Windows;

/// <summary>Vector-only frame; no image loading.</summary>
internal sealed class LaunchStage : FrameworkElement
{
    /// <summary>
    /// Length of the touchdown blend: 0.425 s after touchdown, LandingProgress is 0.5.
    /// </summary>
    internal const double LandingSeconds = 0.85;
    /// <summary>
    /// The outline is centred on the origin, with the nose at y = -25 and the fin tips at y = 20.
    /// OnRender offsets by that 20 to stand the fins on the horizon.
    /// </summary>
    private static readonly Geometry Rocket = FrozenShape("M 0,-25 C 11,-18 13,-3 8,10 L 12,20 L 5,17 L 3,12 L -3,12 L -5,17 L -12,20 L -8,10 C -13,-3 -11,-18 0,-25 Z");
    /// <summary>
    /// The flame starts at y = 12, which is also the pivot for its flicker scale.
    /// </summary>
    private static readonly Geometry Exhaust = FrozenShape("M -4,12 Q -7,22 0,33 Q 7,22 4,12 Z");
    private static readonly Brush LightInk = Brushes.WhiteSmoke;
    private static readonly Brush DarkInk = Brushes.Black;

    /// <summary>
    /// Stopwatch timestamps; a touchdown of zero means no landing has been recorded.
    /// </summary>
    private readonly long started;
    private readonly long touchdown;
    private readonly bool moving;
    private readonly bool online;
    private readonly DispatcherTimer ticker;
    /// <summary>
    /// Last 1/60 s step that was invalidated; it starts at -1 so the first tick redraws.
    /// </summary>
    private long frame = -1;
    public bool Dark { get; init; }
    /// <summary>
    /// When offline, progress ramps over the first 1.3 s of flight, so 0.65 s gives 0.5.
    /// </summary>
    public double Progress => online ? LandingProgress : Math.Clamp(ElapsedFlight / 1.3, 0, 1);
    private double ElapsedFlight => Stopwatch.GetElapsedTime(started).TotalSeconds;
    /// <summary>
    /// A still stage or a zero touchdown counts as fully landed.
    /// </summary>
    private double LandingProgress => !moving || touchdown == 0 ? 1 : Math.Clamp(Stopwatch.GetElapsedTime(touchdown).TotalSeconds / LandingSeconds, 0, 1);

    public LaunchStage(bool moving, bool online, long started, long touchdown)
    {
        this.moving = moving; this.online = online;
        // A zero start means the flight clock starts at construction.
        this.started = started == 0 ? Stopwatch.GetTimestamp() : started;
        this.touchdown = touchdown;
        // Backs up CompositionTarget.Rendering; both call Frame, which removes the duplicate.
        ticker = new(DispatcherPriority.Render, Dispatcher) { Interval = TimeSpan.FromSeconds(1d / 60) };
        ticker.Tick += Frame;
        Loaded += (_, _) =>
        {
            // No subscription when the stage is still, or when it is online and already landed;
            // the drawing then needs no repaint.
            if (!moving || online && LandingProgress >= 1) return;
            CompositionTarget.Rendering += Frame;
            ticker.Start();
        };
        Unloaded += (_, _) => Stop();
    }

    private void Frame(object? sender, EventArgs e)
    {
        // Whichever source fires first in a 1/60 s step invalidates; the other one returns here.
        var next = (long)(ElapsedFlight * 60);
        if (next == frame) return;
        frame = next;
        InvalidateVisual();
        // Only an online landing ends the animation; an offline flight runs until Unloaded.
        if (online && LandingProgress >= 1) Stop();
    }

    private void Stop()
    {
        ticker.Stop();
        CompositionTarget.Rendering -= Frame;
    }

    private static Geometry FrozenShape(string path)
    {
        var geometry = Geometry.Parse(path);
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// The path returns fractions of width and height: X from 0.19 to 0.77, Y from 0.25 to 0.45.
    /// The tilt uses the cosine of X's phase, so it leans with the sign of the horizontal velocity,
    /// up to 23 degrees.
    /// </summary>
    private static (double X, double Y, double Angle) Flight(double t) => (
        0.48 + 0.29 * Math.Sin(t * 1.85),
        0.35 + 0.10 * Math.Cos(t * 2.5),
        23 * Math.Cos(t * 1.85));

    protected override void OnRender(DrawingContext draw)
    {
        var width = ActualWidth;
        var height = ActualHeight;
        if (width <= 0 || height <= 0) return;
        // The planet's circle is centred one radius below the horizon line, so its top touches the
        // horizon at x.
        var horizon = height * 0.82;
        var x = width * 0.66;
        var radius = width * 0.59;
        var ink = Dark ? LightInk : DarkInk;
        var shadow = Dark ? Brushes.DimGray : Brushes.Silver;
        draw.PushClip(new RectangleGeometry(new Rect(0, 0, width, height)));
        var planet = new EllipseGeometry(new Point(x, horizon + radius), radius, radius);
        draw.DrawGeometry(Dark ? Brushes.DarkGray : Brushes.Gainsboro, null, planet);
        // Craters are clipped to the planet so they never spill into the sky.
        draw.PushClip(planet);
        draw.DrawEllipse(shadow, null, new Point(x - radius * 0.32, horizon + 19), 10, 3.6);
        draw.DrawEllipse(shadow, null, new Point(x + radius * 0.19, horizon + 12), 6, 2.4);
        draw.DrawEllipse(shadow, null, new Point(x + radius * 0.43, horizon + 28), 12, 4);
        draw.Pop();
        // Once online with a touchdown, the path is frozen at the touchdown instant, so the
        // landing blend starts from where the rocket then was.
        var flight = Flight(!moving ? 0 : online && touchdown >= started ? Stopwatch.GetElapsedTime(started, touchdown).TotalSeconds : ElapsedFlight);
        var landing = online ? LandingProgress : 0;
        // Smoothstep easing: landing = 0.5 gives 0.5, landing = 0.25 gives about 0.16, with zero
        // speed at both ends.
        var progress = landing * landing * (3 - 2 * landing);
        // Full size needs at least 160 by 125; an 80 by 125 stage gives 0.5.
        var cruiseScale = Math.Min(1, Math.Min(width / 160, height / 125));
        // The rocket moves linearly from its flight point to x and 20 scaled units above the
        // horizon, weighted by the eased progress.
        draw.PushTransform(new TranslateTransform(width * flight.X * (1 - progress) + x * progress, height * flight.Y * (1 - progress) + (horizon - 20 * cruiseScale) * progress));
        draw.PushTransform(new ScaleTransform(cruiseScale, cruiseScale));
        // Transforms apply innermost first: rotate about the origin, then scale, then translate.
        draw.PushTransform(new RotateTransform(flight.Angle * (1 - progress)));
        if (landing < 1)
        {
            // The flame height flickers between 0.6 and 0.98 and shrinks to nothing as the landing
            // completes.
            draw.PushTransform(new ScaleTransform(1, (0.79 + 0.19 * Math.Sin(ElapsedFlight * 29)) * (1 - progress), 0, 12));
            draw.DrawGeometry(shadow, null, Exhaust);
            draw.Pop();
        }
        draw.DrawGeometry(ink, null, Rocket);
        draw.DrawEllipse(Dark ? Brushes.Black : Brushes.White, null, new Point(0, -8), 4.2, 4.2);
        // Removes the three transforms, then the outer clip.
        draw.Pop(); draw.Pop(); draw.Pop();
        draw.Pop();
    }
}
