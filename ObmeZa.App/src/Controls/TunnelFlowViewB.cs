using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using ObmeZa.Shared;

namespace ObmeZa.App.Controls;

/// <summary>
/// Animated design B for the shell ("узел связи"): a long optic fiber from the device to the balancer.
/// Bright blue with traffic particles while running, amber while connecting, muted when idle, broken in the middle on failure.
/// </summary>
public sealed class TunnelFlowViewB : FrameworkElement
{
    // State colors; the brand blue matches the running color, rims are dark tints.
    private static readonly Color IdleColor = Color.FromRgb(0x2C, 0x30, 0x36);
    private static readonly Color PendingColor = Color.FromRgb(0xE0, 0xA3, 0x3E);
    private static readonly Color RunningColor = Color.FromRgb(0x29, 0xB6, 0xF6);
    private static readonly Color FailedColor = Color.FromRgb(0xE5, 0x53, 0x4B);
    private static readonly Color BrandColor = Color.FromRgb(0x29, 0xB6, 0xF6);
    private static readonly Color RimColor = Color.FromRgb(0x0A, 0x1B, 0x3A);
    private static readonly Color IdleRimColor = Color.FromRgb(0x16, 0x18, 0x1C);
    private static readonly Color FailedRimColor = Color.FromRgb(0x3A, 0x0D, 0x11);
    private const int TargetFramesPerSecond = 30;
    private const int MaxRings = 18;
    private const int MinRings = 12;
    private const int MaxSparks = 22;
    private const int MinSparks = 6;
    private const int FiberCount = 11;
    private const int ProfileSamples = 30;
    private const double FullScaleBytesPerSecond = 8.0 * 1024 * 1024;
    private const double WaistRatio = 0.16;
    private const double ProfileExponent = 1.7;
    private const double RingExponent = 1.25;
    private const double SparkExponent = 1.9;
    private const double MaxSpread = 40;
    private const double GlowSpreadFactor = 1.5;
    private const double EdgePadding = 4;
    private const double EdgeFadeRatio = 0.16;

    // Break points of the failed state; body, fibers and mask share them.
    private const double BreakFrom = 0.37;
    private const double BreakTo = 0.63;
    private static readonly TimeSpan FrameInterval = TimeSpan.FromMilliseconds(1000d / TargetFramesPerSecond);

    // Fixed seeds, so the pseudo-random ring and fiber variations are the same on every launch.
    private static readonly double[] RingSeedA = BuildSeeds(MaxRings, 8117);
    private static readonly double[] RingSeedB = BuildSeeds(MaxRings, 5471);
    private static readonly double[] RingSeedC = BuildSeeds(MaxRings, 2699);
    private static readonly double[] RingSeedD = BuildSeeds(MaxRings, 9137);
    private static readonly double[] FiberSeed = BuildSeeds(FiberCount, 3313);
    private static readonly double[] FiberWeight = BuildFiberWeights();

    /// <summary>
    /// Tunnel state; selects the palette and whether the fiber is animated.
    /// </summary>
    public static readonly DependencyProperty StateProperty = DependencyProperty.Register(
        nameof(State),
        typeof(TunnelState),
        typeof(TunnelFlowViewB),
        new FrameworkPropertyMetadata(TunnelState.Stopped, FrameworkPropertyMetadataOptions.AffectsRender, OnStateChanged));

    /// <summary>
    /// Real data plane throughput in bytes/sec (download or upload, the higher one).
    /// Drives ring speed, particle count and brightness while running.
    /// </summary>
    public static readonly DependencyProperty ThroughputBytesPerSecondProperty = DependencyProperty.Register(
        nameof(ThroughputBytesPerSecond),
        typeof(double),
        typeof(TunnelFlowViewB),
        new FrameworkPropertyMetadata(0.0));

    private readonly DispatcherTimer _timer;

    // Static edge masks, waist profile and fibers, precomputed per panel size (frozen).
    private Geometry? _body;
    private Geometry? _bodyLeft;
    private Geometry? _bodyRight;
    private Geometry? _bodyGlow;
    private Geometry? _bodyGlowLeft;
    private Geometry? _bodyGlowRight;
    private Geometry? _clip;
    private Brush? _edgeMask;
    private Brush? _breakMask;
    private readonly Geometry?[] _fibers = new Geometry?[FiberCount];
    private readonly Geometry?[] _fibersLeft = new Geometry?[FiberCount];
    private readonly Geometry?[] _fibersRight = new Geometry?[FiberCount];
    private Size _geometrySize = Size.Empty;

    // Ring phase, reservoir of traffic particles and travel clock.
    private double _ringPhase;
    /// <summary>
    /// Sized for the maximum count; _sparkCount marks how many entries are live.
    /// </summary>
    private readonly Spark[] _sparks = new Spark[MaxSparks];
    private int _sparkCount;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private TimeSpan _lastTick;
    private readonly Random _random = new();

    // Animation phase in seconds, used for traveling light along the fiber.
    private double _elapsedSeconds;

    // Host window, for pausing at minimize and visibility changes to save CPU/GPU.
    private Window? _hostWindow;
    /// <summary>
    /// Set once GetWindow throws and never reset, so the lookup is not retried on later loads.
    /// </summary>
    private bool _hostWindowUsable = true;
    private bool _shutdownHooked;

    public TunnelFlowViewB()
    {
        // TunnelFlowViewB is only an ambient background behind ConnectionView; keyboard-only focus would force
        // WPF UIA providers to ask for handlers while shutdown is closing the UI.
        IsHitTestVisible = false;
        Focusable = false;
        _timer = new DispatcherTimer(DispatcherPriority.Render, Dispatcher)
        {
            Interval = FrameInterval
        };
        _timer.Tick += OnFrame;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        IsVisibleChanged += OnIsVisibleChanged;
        HookDispatcherShutdown();
    }

    public TunnelState State
    {
        get => (TunnelState)GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    public double ThroughputBytesPerSecond
    {
        get => (double)GetValue(ThroughputBytesPerSecondProperty);
        set => SetValue(ThroughputBytesPerSecondProperty, value);
    }

    // Counts animated frames and render passes, so tests and diagnostics can check if throttling works.
    public long AnimationFrames { get; private set; }

    public long RenderPasses { get; private set; }

    public bool IsAnimating => _timer.IsEnabled;

    public int ParticleCount => _sparkCount;

    private static void OnStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var view = (TunnelFlowViewB)d;

        // New state starts from zero particles and zero ring phase.
        view._sparkCount = 0;
        view._ringPhase = 0;
        view.UpdateAnimationState();
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // The flag in HookDispatcherShutdown prevents a double subscription. This call
        // re-subscribes after an Unloaded and Loaded cycle has removed the handler.
        HookDispatcherShutdown();
        AttachHostWindow();
        UpdateAnimationState();
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        StopAnimation();
        DetachHostWindow();
        UnhookDispatcherShutdown();
    }

    private void OnDispatcherShutdownStarted(object? sender, EventArgs e)
    {
        // Stops frame ticks and drops the window handlers once the dispatcher begins shutting
        // down, so no frame runs against a closing UI.
        StopAnimation();
        DetachHostWindow();
        UnhookDispatcherShutdown();
    }

    private void HookDispatcherShutdown()
    {
        if (_shutdownHooked)
            return;

        Dispatcher.ShutdownStarted += OnDispatcherShutdownStarted;
        _shutdownHooked = true;
    }

    private void UnhookDispatcherShutdown()
    {
        if (!_shutdownHooked)
            return;

        Dispatcher.ShutdownStarted -= OnDispatcherShutdownStarted;
        _shutdownHooked = false;
    }

    private void OnIsVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e) => UpdateAnimationState();

    private void AttachHostWindow()
    {
        if (!_hostWindowUsable || _hostWindow is not null)
            return;

        try
        {
            _hostWindow = Window.GetWindow(this);
        }
        catch (Exception)
        {
            // GetWindow uses PresentationSource.FromVisual and can reject rare HWND sources that WPF cannot map.
            // Keep the animation usable instead of failing the control load/unload.
            _hostWindowUsable = false;
            return;
        }

        if (_hostWindow is null)
            return;

        _hostWindow.StateChanged += OnHostWindowChanged;
        _hostWindow.IsVisibleChanged += OnHostWindowVisibilityChanged;
    }

    private void DetachHostWindow()
    {
        if (_hostWindow is null)
            return;

        _hostWindow.StateChanged -= OnHostWindowChanged;
        _hostWindow.IsVisibleChanged -= OnHostWindowVisibilityChanged;
        _hostWindow = null;
    }

    private void OnHostWindowChanged(object? sender, EventArgs e) => UpdateAnimationState();

    private void OnHostWindowVisibilityChanged(object? sender, DependencyPropertyChangedEventArgs e) => UpdateAnimationState();

    private void UpdateAnimationState()
    {
        // Animation runs only for active states and when the control plus its window are actually visible,
        // so an open window in the background does not keep consuming CPU/GPU.
        var shouldAnimate = IsVisible
                            && NeedsAnimation(State)
                            && (_hostWindow is null || (_hostWindow.IsVisible && _hostWindow.WindowState != WindowState.Minimized));

        // When the timer already matches, for example Connecting to Running, nothing restarts
        // here; the redraw for the new state comes from AffectsRender on StateProperty and from
        // the running timer.
        if (shouldAnimate == _timer.IsEnabled)
            return;

        if (shouldAnimate)
        {
            // Resets the frame clock on start, so the first tick measures one interval and not the
            // whole time the timer was stopped.
            _lastTick = _clock.Elapsed;
            _timer.Start();
        }
        else
        {
            StopAnimation();
        }

        // In static states, Advance does not draw a frame; force a single redraw in the static style.
        InvalidateVisual();
    }

    private void StopAnimation()
    {
        if (_timer.IsEnabled)
            _timer.Stop();
    }

    private static bool NeedsAnimation(TunnelState state) =>
        state is TunnelState.Starting or TunnelState.Running or TunnelState.Stopping;

    private void OnFrame(object? sender, EventArgs e)
    {
        var now = _clock.Elapsed;
        var delta = (now - _lastTick).TotalSeconds;
        _lastTick = now;
        // After a pause, minimize or stall, the gap since the last tick can be seconds long. Any
        // gap over 0.25 s, or a non-positive one, is replaced by one nominal frame (1/30 s ≈ 0.033
        // s), so particles never leap across the fiber.
        if (delta <= 0 || delta > 0.25)
            delta = FrameInterval.TotalSeconds;

        Advance(delta);
        InvalidateVisual();
    }

    private void Advance(double delta)
    {
        _elapsedSeconds += delta;
        AnimationFrames++;

        // Stopping uses the same amber pending look and fixed load as Connecting.
        var connecting = State is TunnelState.Starting or TunnelState.Stopping;

        // Real traffic drives phase speed, particle count and brightness.
        // Throughput is mapped logarithmically so light background traffic stays visible and heavy traffic saturates slowly.
        var load = connecting ? 0.42 : Normalize(ThroughputBytesPerSecond);
        // Ring phase speed is 0.15..0.47 cycles per second while running, and 0.23 while pending.
        var phaseSpeed = connecting ? 0.23 : 0.15 + 0.32 * load;
        _ringPhase += phaseSpeed * delta;
        if (_ringPhase >= 1)
            _ringPhase -= Math.Floor(_ringPhase);

        // Target particle count is 6 + round(load × 16), so 6..22, or a fixed 16 while pending. It
        // never exceeds MaxSparks, which is the size of _sparks. Example: load 0.5 gives 14.
        var target = connecting ? 16 : MinSparks + (int)Math.Round(load * (MaxSparks - MinSparks));
        // Shrinking just drops the tail entries; they are never drawn and are overwritten when the
        // count grows again.
        if (_sparkCount > target)
            _sparkCount = target;

        while (_sparkCount < target)
            _sparks[_sparkCount++] = CreateSpark(connecting, _random.NextDouble());

        for (var i = 0; i < _sparkCount; i++)
        {
            var spark = _sparks[i];
            spark.U += spark.Speed * delta;
            if (spark.U >= 1)
                spark = CreateSpark(connecting, 0);

            // Spark is a struct, so the loop works on a copy; this write-back is what stores the
            // new progress or the respawned particle.
            _sparks[i] = spark;
        }
    }

    private Spark CreateSpark(bool connecting, double phase)
    {
        var load = connecting ? 0.42 : Normalize(ThroughputBytesPerSecond);
        // Progress per second is 0.26..0.88 before a random factor of 0.75..1.25. At zero load a
        // trip takes about 3 to 5 s; at full load it takes about 1 s.
        var baseSpeed = connecting ? 0.46 : 0.26 + 0.62 * load;

        // Both directions carry data: roughly half travel toward the device, half toward the balancer.
        var side = connecting || _random.NextDouble() < 0.5 ? 1.0 : -1.0;

        // Cross-axis offset keeps a small gap from the axis; squaring biases particles toward the center
        // while some still reach the wall.
        var spread = 2 * _random.NextDouble() - 1;
        // The magnitude lies in 0.18..0.96 of the local half-width, so no particle rides exactly
        // on the axis. Example: spread = 0.5 gives 0.18 + 0.78 × 0.25 = 0.375.
        var offset = Math.Sign(spread) * (0.18 + 0.78 * spread * spread);

        return new Spark
        {
            U = phase,
            Side = side,
            Offset = offset,
            Speed = baseSpeed * (0.75 + 0.5 * _random.NextDouble()),
            Brightness = 0.55 + 0.45 * _random.NextDouble()
        };
    }

    private static double Normalize(double bytesPerSecond)
    {
        // NaN, zero and negative throughput all count as no traffic.
        if (double.IsNaN(bytesPerSecond) || bytesPerSecond <= 0)
            return 0;

        // Log10(1 + bytes/4096) / Log10(1 + FullScale/4096): 8 MiB/s maps to 1.0,
        // so a few KiB/s already registers while MiB/s traffic approaches the top.
        var log = Math.Log10(1d + bytesPerSecond / 4096d);
        var max = Math.Log10(1d + FullScaleBytesPerSecond / 4096d);
        return Math.Clamp(log / max, 0d, 1d);
    }

    /// <summary>
    /// Closed-form waist profile: WaistRatio at the middle (beam waist), grows to 1 at the ends.
    /// </summary>
    private static double Profile(double s)
    {
        // Example: s = 0.25 gives distance 0.5 and 0.16 + 0.84 × 0.5^1.7 ≈ 0.42. The value is
        // always between 0.16 at the middle and 1 at either end.
        var distance = Math.Abs(2 * s - 1);
        return WaistRatio + (1 - WaistRatio) * Math.Pow(distance, ProfileExponent);
    }

    /// <summary>
    /// Axis position (0..1) of a particle at progress u. Through traffic crosses the whole fiber;
    /// otherwise it travels from the center outward to its side.
    /// </summary>
    private static double AxisPosition(double u, double side, bool through, double exponent)
    {
        if (through)
        {
            // Maps u 0→1 to x 0→1 through the center. Because the exponent is above 1, the
            // position changes slowly near the waist and fast near the ends.
            var signed = 2 * u - 1;
            return 0.5 + 0.5 * Math.Sign(signed) * Math.Pow(Math.Abs(signed), exponent);
        }

        // Side 1 runs from the center (0.5) to the right end (1), side -1 to the left end (0).
        return 0.5 + side * 0.5 * Math.Pow(u, exponent);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        var width = ActualWidth;
        var height = ActualHeight;
        // Below 8 px there is no room for the minimum spread of 8, so nothing is drawn and the
        // pass is not counted.
        if (width <= 8 || height <= 8)
            return;

        RenderPasses++;
        EnsureGeometries(width, height);

        var spread = Spread(height);
        var center = new Point(width / 2, height / 2);

        drawingContext.PushClip(_clip!);

        // Transparent backdrop preserves Mica instead of erasing it.
        drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, height));

        // The clip and the opacity mask are popped together at the end; every switch branch must
        // leave its own pushes balanced, or these two pops would remove the wrong entries.
        drawingContext.PushOpacityMask(State == TunnelState.Failed ? _breakMask! : _edgeMask!);

        switch (State)
        {
            case TunnelState.Running:
                DrawTube(drawingContext, Palette.Running, width, center, spread, 1, through: false);
                break;
            case TunnelState.Starting or TunnelState.Stopping:
                DrawTube(drawingContext, Palette.Pending, width, center, spread,
                    0.78 + 0.22 * ((Math.Sin(_elapsedSeconds * 2.6) + 1) / 2), through: true);
                break;
            case TunnelState.Failed:
                DrawBroken(drawingContext, width, center, spread);
                break;
            default:
                DrawIdle(drawingContext, width, center, spread);
                break;
        }

        drawingContext.Pop();
        drawingContext.Pop();
    }

    /// <summary>
    /// Living fiber: frozen waist profile, core glow, moving rings and traffic particles.
    /// </summary>
    private void DrawTube(DrawingContext dc, Palette palette, double width, Point center, double spread, double pulse, bool through)
    {
        // Through is true exactly for the pending states, and 0.42 matches the fixed pending load
        // in Advance, so ring count and core size agree with the particle speed.
        var load = through ? 0.42 : Normalize(ThroughputBytesPerSecond);

        dc.PushOpacity(pulse);
        dc.DrawGeometry(palette.Glow, null, _bodyGlow!);
        dc.DrawGeometry(palette.Body, null, _body!);
        dc.DrawGeometry(palette.Mouths, null, _body!);
        dc.Pop();

        DrawFibers(dc, palette, pulse, shimmer: true);

        DrawRings(dc, palette, width, center, spread, pulse, through, load);
        DrawCore(dc, palette, width, center, spread, pulse, load);
        DrawSparks(dc, palette, width, center, spread, pulse, through);
    }

    private void DrawFibers(DrawingContext dc, Palette palette, double pulse, bool shimmer)
    {
        for (var i = 0; i < FiberCount; i++)
        {
            var geometry = _fibers[i];
            if (geometry is null)
                continue;

            // Internal refraction shimmer: each fiber gently fades with a private seeded phase.
            var shimmerScore = shimmer ? 0.74 + 0.26 * Math.Sin(FiberSeed[i] * 6.283 + _elapsedSeconds * 1.9) : 1d;
            // Base alpha of 0.22..0.84 per strand, scaled by the distance weight, the shimmer
            // (0.48..1.0) and the pulse.
            var alpha = (0.22 + 0.62 * FiberSeed[i]) * FiberWeight[i] * shimmerScore * pulse;
            dc.DrawGeometry(null, palette.FiberPen(alpha), geometry);
        }
    }

    /// <summary>
    /// Ring system moving along the fiber without gaps. Each ring follows the waist profile,
    /// with a small seeded offset to vary the flock.
    /// </summary>
    private void DrawRings(DrawingContext dc, Palette palette, double width, Point center,
        double spread, double pulse, bool through, double load)
    {
        // 12..18 rings; the maximum equals MaxRings, which keeps every index inside the seed
        // arrays.
        var ringCount = MinRings + (int)Math.Round(load * (MaxRings - MinRings));

        for (var i = 0; i < ringCount; i++)
        {
            // Rings are spaced evenly by 1/ringCount, shifted by at most 0.055 of seeded jitter,
            // then wrapped into [0, 1).
            var phase = _ringPhase + i / (double)ringCount + RingSeedA[i] * 0.055;
            phase -= Math.Floor(phase);

            var side = (i & 1) == 0 ? 1.0 : -1.0;
            var s = AxisPosition(phase, side, through, RingExponent);

            // Per-ring size jitter makes the rings uneven.
            var scale = 0.88 + 0.24 * RingSeedB[i];
            var ordinate = Profile(s) * spread * scale;

            // Opacity fades toward the wallpaper at the waist (depth ≈ 0) and at the start and end of each ring's life.
            var depth = Math.Clamp((ordinate - WaistRatio * spread) / (spread * (1 - WaistRatio)), 0, 1);
            var nearDepth = Math.Min(1, depth / 0.34);
            // A ring fades in over the first 16% of its phase and out over the last 30%. nearDepth
            // squared hides rings near the waist, for example depth 0.17 gives a factor of 0.25.
            var life = Math.Min(1, phase / 0.16) * Math.Min(1, (1 - phase) / 0.3) * nearDepth * nearDepth;
            // Skipping here also avoids asking the palette for a pen that would be null anyway.
            if (life <= 0.01)
                continue;

            // Individual fade tempo from quasi-random phase and sine blend.
            var flow = 0.52 + 0.32 * Math.Sin(RingSeedA[i] * 6.283 + _elapsedSeconds * 1.5)
                            + 0.16 * Math.Sin(RingSeedB[i] * 6.283 + _elapsedSeconds * 3.1);

            var alpha = life * (0.3 + 0.7 * depth) * Math.Clamp(flow, 0.1, 1)
                        * (0.34 + 0.66 * RingSeedD[i]) * (0.3 + 0.24 * load) * pulse;

            var weight = Weight(i, depth);
            var variant = Variant(i);
            var pen = palette.RingPen(alpha, weight, variant);
            if (pen is null)
                continue;

            // Rings vary on both sides of axis, conveying a dense volumetric cloud.
            var offset = (RingSeedC[i] - 0.5) * 0.11 * spread * depth;
            var aspect = 0.2 + 0.24 * RingSeedD[i];
            dc.DrawEllipse(null, pen,
                new Point(s * width, center.Y + offset),
                ordinate * aspect + 0.7,
                ordinate);
        }
    }

    /// <summary>
    /// Ring stroke weight: thicker toward the wide ends, thinner near the waist.
    /// </summary>
    private static int Weight(int index, double depth)
    {
        var choice = RingSeedC[index];
        // Seed below 0.52 gives the thin pen, below 0.86 the medium pen, otherwise the thick one.
        // Near the waist (depth < 0.42) the weight drops one step but never below 0.
        var weight = choice < 0.52 ? 0 : choice < 0.86 ? 1 : 2;
        if (depth < 0.42 && weight > 0)
            weight--;

        return weight;
    }

    /// <summary>
    /// Ring dash variant: different dash intervals and offsets.
    /// </summary>
    private static int Variant(int index) => (int)(RingSeedD[index] * Palette.RingVariants) % Palette.RingVariants;

    /// <summary>
    /// Bright core at the middle of the fiber: halo, wide flare and hot center.
    /// </summary>
    private static void DrawCore(DrawingContext dc, Palette palette, double width, Point center,
        double spread, double pulse, double load)
    {
        var scale = 0.78 + 0.46 * load;
        dc.PushOpacity(pulse);
        // Order matters: halo, then flare, then hot center, so the brightest ellipse ends up on
        // top.
        dc.DrawEllipse(palette.CoreGlow, null, center, width * 0.15 * scale, spread * 0.86 * scale);
        dc.DrawEllipse(palette.CoreFlare, null, center, width * 0.38 * scale, spread * 0.155 * scale);
        dc.DrawEllipse(palette.CoreHot, null, center, spread * 0.34 * scale, spread * 0.16 * 1.55 * scale);
        dc.Pop();
    }

    private void DrawSparks(DrawingContext dc, Palette palette, double width, Point center,
        double spread, double pulse, bool through)
    {
        for (var i = 0; i < _sparkCount; i++)
        {
            var spark = _sparks[i];
            var u = spark.U;

            // Edge gates: fade in after spawning and out before exiting.
            var gate = Math.Min(1, u / 0.24) * Math.Min(1, (1 - u) / 0.14);
            // The gate reaches full strength after 24% of the trip and fades over the last 14%.
            // Tiny values are skipped before any pen lookup.
            if (gate <= 0.02)
                continue;

            // Tail length scales with speed, so faster particles draw longer streaks. The tail is
            // clamped at 0 so a fresh particle does not reach back past its start.
            var tailU = Math.Max(0, u - spark.Speed * 0.115);
            var tail = AxisPosition(tailU, spark.Side, through, SparkExponent);
            var head = AxisPosition(u, spark.Side, through, SparkExponent);
            var tailOrdinate = Profile(tail) * spread;
            var headOrdinate = Profile(head) * spread;
            var tailPoint = new Point(tail * width, center.Y + spark.Offset * tailOrdinate * 0.86);
            // Offset is at most 0.96 and is scaled by 0.86, so a streak stays within about 83% of
            // the local half-width, inside the body.
            var headPoint = new Point(head * width, center.Y + spark.Offset * headOrdinate * 0.86);

            // Brighten the traffic point with amplitude: light sparkles in the wide edge, dimmer near the waist.
            var ordinateDepth = (headOrdinate - WaistRatio * spread) / (spread * (1 - WaistRatio));
            var peak = gate * spark.Brightness * (0.38 + 0.62 * ordinateDepth) * pulse;

            var glow = palette.SparkGlowPen(peak * 0.55);
            if (glow is not null)
                dc.DrawLine(glow, tailPoint, headPoint);

            var pen = palette.SparkPen(peak);
            if (pen is not null)
                dc.DrawLine(pen, tailPoint, headPoint);
        }
    }

    /// <summary>
    /// Idle fiber: no traffic, dimmer fiber and sparse rings, with a small dim core.
    /// </summary>
    private void DrawIdle(DrawingContext dc, double width, Point center, double spread)
    {
        const int ringCount = 9;
        var palette = Palette.Idle;

        dc.DrawGeometry(palette.Glow, null, _bodyGlow!);
        dc.DrawGeometry(palette.Body, null, _body!);
        DrawFibers(dc, palette, 1, shimmer: false);

        for (var i = 0; i < ringCount; i++)
        {
            // Idle phases ignore _ringPhase and the clock, so every idle render is identical and
            // needs no timer. Nine rings stay within MaxRings.
            var phase = 0.1 + i / (double)ringCount + RingSeedA[i] * 0.05;
            var side = (i & 1) == 0 ? 1.0 : -1.0;
            var s = AxisPosition(phase - Math.Floor(phase), side, false, RingExponent);

            var scale = 0.88 + 0.24 * RingSeedB[i];
            var ordinate = Profile(s) * spread * scale;
            var depth = Math.Clamp((ordinate - WaistRatio * spread) / (spread * (1 - WaistRatio)), 0, 1);

            // In idle, rings appear ghostly and stay in place instead of marching.
            var alpha = (0.24 + 0.46 * depth) * (0.42 + 0.58 * RingSeedD[i]);
            var weight = Weight(i, depth);
            var variant = Variant(i);
            var pen = palette.RingPen(alpha, weight, variant);
            if (pen is null)
                continue;

            var offset = (RingSeedC[i] - 0.5) * 0.11 * spread * depth;
            var aspect = 0.2 + 0.24 * RingSeedD[i];
            dc.DrawEllipse(null, pen,
                new Point(s * width, center.Y + offset),
                ordinate * aspect + 0.7,
                ordinate);
        }

        dc.DrawEllipse(palette.CoreHot, null, center, spread * 0.22, spread * 0.16 * 1.1);
    }

    /// <summary>
    /// Broken fiber: two separated ends with torn bundles and faint rings fading toward the break.
    /// </summary>
    private void DrawBroken(DrawingContext dc, double width, Point center, double spread)
    {
        var palette = Palette.Failed;
        dc.DrawGeometry(palette.Glow, null, _bodyGlowLeft!);
        dc.DrawGeometry(palette.Glow, null, _bodyGlowRight!);
        dc.DrawGeometry(palette.Body, null, _bodyLeft!);
        dc.DrawGeometry(palette.Body, null, _bodyRight!);

        for (var i = 0; i < FiberCount; i++)
        {
            // Torn strands do not shimmer; they use a fixed seeded alpha of 0.30..0.90 times the
            // weight.
            var pen = palette.FiberPen((0.30 + 0.6 * FiberSeed[i]) * FiberWeight[i]);
            if (pen is null)
                continue;

            var left = _fibersLeft[i];
            if (left is not null)
                dc.DrawGeometry(null, pen, left);
            var right = _fibersRight[i];
            if (right is not null)
                dc.DrawGeometry(null, pen, right);
        }

        // Leftover damaged wisps from the wings, fading toward the break.
        for (var i = 0; i < 5; i++)
        {
            var t = i / 4d;
            // Wisp positions run from 0.03 up to exactly BreakFrom (0.37) on the left, and are
            // mirrored on the right from 0.97 down to BreakTo (0.63).
            var height = BreakFrom * (0.08 + 0.92 * t);
            DrawBrokenRing(dc, palette, width, center, spread, height, i, t);
            DrawBrokenRing(dc, palette, width, center, spread, 1 - height, i, t);
        }
    }

    private static void DrawBrokenRing(DrawingContext dc, Palette palette, double width, Point center,
        double spread, double s, int index, double t)
    {
        var ordinate = Profile(s) * spread * (0.9 + 0.2 * RingSeedB[index]);
        var alpha = (0.28 + 0.52 * t) * (0.55 + 0.45 * RingSeedD[index]) * 0.40;
        // The depth argument only picks the thinning rule in Weight: the first two wisps (t 0 and
        // 0.25) get one step thinner.
        var pen = palette.RingPen(alpha, Weight(index, t < 0.4 ? 0.2 : 0.8), Variant(index));
        if (pen is null)
            return;

        var aspect = 0.2 + 0.24 * RingSeedD[index];
        dc.DrawEllipse(null, pen, new Point(s * width, center.Y), ordinate * aspect + 0.7, ordinate);
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        // Size.Empty never equals a real size, so the next EnsureGeometries call rebuilds
        // everything.
        _geometrySize = Size.Empty;

        // Geometry is rebuilt lazily on the next render.
    }

    private static double Spread(double height)
        => Math.Clamp((height / 2 - EdgePadding) / GlowSpreadFactor, 8, MaxSpread);

    private void EnsureGeometries(double width, double height)
    {
        var size = new Size(width, height);
        // All frozen geometry and masks depend only on the size, so they are rebuilt just when it
        // changes.
        if (_geometrySize == size)
            return;

        _geometrySize = size;

        var spread = Spread(height);
        var centerY = height / 2;
        var glowSpread = spread * GlowSpreadFactor;

        _clip = Freeze(new RectangleGeometry(new Rect(0, 0, width, height)));
        _edgeMask = BuildEdgeMask(width, height, spread, torn: false);
        _breakMask = BuildEdgeMask(width, height, spread, torn: true);

        _body = BuildBody(width, centerY, spread, 0, 1);
        _bodyLeft = BuildBody(width, centerY, spread, 0, BreakFrom);
        _bodyRight = BuildBody(width, centerY, spread, BreakTo, 1);
        _bodyGlow = BuildBody(width, centerY, glowSpread, 0, 1);
        _bodyGlowLeft = BuildBody(width, centerY, glowSpread, 0, BreakFrom);
        _bodyGlowRight = BuildBody(width, centerY, glowSpread, BreakTo, 1);

        for (var i = 0; i < FiberCount; i++)
        {
            // Eleven strands spaced evenly from −1 to 1 in steps of 0.2 of the half-width, with
            // the middle strand on the axis.
            var offset = 2 * i / (double)(FiberCount - 1) - 1;
            // Each strand's torn end is pulled back by up to 0.055 from the break, so the ends
            // look ragged and not cut straight.
            var through = 0.055 * FiberSeed[i];
            _fibers[i] = BuildFiber(width, centerY, spread, offset, 0, 1);
            _fibersLeft[i] = BuildFiber(width, centerY, spread, offset, 0, BreakFrom - through);
            _fibersRight[i] = BuildFiber(width, centerY, spread, offset, BreakTo + through, 1);
        }
    }

    /// <summary>
    /// Static horizontal mask: fiber fades smoothly at both edges (and around torn break in broken state).
    /// Simple linear gradient, intentionally without blur.
    /// </summary>
    private static Brush BuildEdgeMask(double width, double height, double spread, bool torn)
    {
        var centerY = height / 2;
        // Fade width is 16% of the width, kept within 16..54 px. Example: width 300 gives 48 px,
        // so the full-opacity ramp ends at offset 0.16.
        var fade = Math.Clamp(width * EdgeFadeRatio, 16, 54);
        var outerFade = fade * 0.34 / width;
        var innerFade = fade * 0.7 / width;
        var ramp = fade / width;

        var mask = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0.5),
            EndPoint = new Point(1, 0.5)
        };

        mask.GradientStops.Add(new GradientStop(MaskAlpha(0), 0));
        mask.GradientStops.Add(new GradientStop(MaskAlpha(0.10), outerFade));
        mask.GradientStops.Add(new GradientStop(MaskAlpha(0.52), innerFade));
        mask.GradientStops.Add(new GradientStop(MaskAlpha(1), ramp));

        if (torn)
        {
            // Failed state: the mask fades out toward the break in the middle.
            mask.GradientStops.Add(new GradientStop(MaskAlpha(1), BreakFrom - 0.2));
            // In the failed mask, opacity is zero between 0.365 and 0.635, just inside the body
            // break at 0.37..0.63, so the torn ends fade out before they are cut off.
            mask.GradientStops.Add(new GradientStop(MaskAlpha(0.55), 0.28));
            mask.GradientStops.Add(new GradientStop(MaskAlpha(0), 0.365));
            mask.GradientStops.Add(new GradientStop(MaskAlpha(0), 0.635));
            mask.GradientStops.Add(new GradientStop(MaskAlpha(0.55), 0.72));
            mask.GradientStops.Add(new GradientStop(MaskAlpha(1), BreakTo + 0.2));
        }

        mask.GradientStops.Add(new GradientStop(MaskAlpha(1), 1 - ramp));
        mask.GradientStops.Add(new GradientStop(MaskAlpha(0.52), 1 - innerFade));
        mask.GradientStops.Add(new GradientStop(MaskAlpha(0.10), 1 - outerFade));
        mask.GradientStops.Add(new GradientStop(MaskAlpha(0), 1));
        mask.Freeze();

        // Radial overlays at both ends round off the edge fade.
        var overlay = new RadialGradientBrush
        {
            GradientOrigin = new Point(0.5, 0.5),
            Center = new Point(0.5, 0.5),
            RadiusX = 0.5,
            RadiusY = 0.5
        };

        overlay.GradientStops.Add(new GradientStop(MaskAlpha(1), 0));
        overlay.GradientStops.Add(new GradientStop(MaskAlpha(1), 0.46));
        overlay.GradientStops.Add(new GradientStop(MaskAlpha(0.72), 0.68));
        overlay.GradientStops.Add(new GradientStop(MaskAlpha(0.28), 0.86));
        overlay.GradientStops.Add(new GradientStop(MaskAlpha(0), 1));
        overlay.Freeze();

        var overlayRadius = fade * 1.35;
        var overlayRadiusY = spread * 0.95;

        var group = new DrawingGroup();
        using (var g = group.Open())
        {
            g.DrawRectangle(mask, null, new Rect(0, 0, width, height));
            // The ellipses are centred on the left and right edges, so only their inner halves
            // fall inside the viewbox.
            g.DrawEllipse(overlay, null, new Point(0, centerY), overlayRadius, overlayRadiusY);
            g.DrawEllipse(overlay, null, new Point(width, centerY), overlayRadius, overlayRadiusY);
        }

        group.Freeze();
        // Absolute viewbox and viewport with no stretch map the mask 1:1 to control pixels, so the
        // fade widths stay in pixels at any size.
        var brush = new DrawingBrush(group)
        {
            Stretch = Stretch.None,
            TileMode = TileMode.None,
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewbox = new Rect(0, 0, width, height),
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport = new Rect(0, 0, width, height)
        };
        brush.Freeze();
        return brush;
    }

    private static Color MaskAlpha(double alpha)
        => Color.FromArgb((byte)Math.Clamp(Math.Round(alpha * 255), 0, 255), 0xFF, 0xFF, 0xFF);

    // Closed outline of the waist profile between from and to:
    // upper edge left to right, then lower edge back.
    private static Geometry BuildBody(double width, double centerY, double spread, double from, double to)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            // The outline takes 31 samples along the top edge and 31 back along the bottom, which
            // closes a smooth symmetric tube.
            context.BeginFigure(new Point(from * width, centerY - Profile(from) * spread), isFilled: true, isClosed: true);

            for (var i = 1; i <= ProfileSamples; i++)
            {
                var s = from + (to - from) * i / ProfileSamples;
                context.LineTo(new Point(s * width, centerY - Profile(s) * spread), false, true);
            }

            for (var i = ProfileSamples; i >= 0; i--)
            {
                var s = from + (to - from) * i / ProfileSamples;
                context.LineTo(new Point(s * width, centerY + Profile(s) * spread), false, true);
            }
        }

        geometry.Freeze();
        return geometry;
    }

    // Internal fiber strand: follows the waist profile at a fixed fraction of its half-width, inside the body.
    private static Geometry BuildFiber(double width, double centerY, double spread, double offset, double from, double to)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            // The 0.94 factor keeps even the outermost strand just inside the body edge.
            Point FiberPoint(double s) => new(s * width, centerY + offset * Profile(s) * spread * 0.94);

            context.BeginFigure(FiberPoint(from), false, false);
            for (var i = 1; i <= ProfileSamples; i++)
            {
                var s = from + (to - from) * i / ProfileSamples;
                context.LineTo(FiberPoint(s), true, true);
            }
        }

        geometry.Freeze();
        return geometry;
    }

    private static Geometry Freeze(Geometry geometry)
    {
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Per-fiber opacity weight: strands farther from the axis are fainter.
    /// </summary>
    private static double[] BuildFiberWeights()
    {
        var weights = new double[FiberCount];
        for (var i = 0; i < FiberCount; i++)
        {
            var offset = 2 * i / (double)(FiberCount - 1) - 1;
            // The middle strand gets weight 1 and the two outer strands 0.26. Example: offset ±0.5
            // gives 0.26 + 0.74 × 0.5^1.35 ≈ 0.55.
            weights[i] = 0.26 + (1 - 0.26) * Math.Pow(1 - Math.Abs(offset), 1.35);
        }

        return weights;
    }

    // Seeded values, so rings, fiber opacity and jitter are the same pseudo-random set every launch,
    // while each ring keeps a distinct phase.
    private static double[] BuildSeeds(int count, int seed)
    {
        // A fixed seed makes Random return the same sequence every time, which keeps the ring
        // pattern stable across launches.
        var random = new Random(seed);
        var values = new double[count];
        for (var i = 0; i < count; i++)
            values[i] = random.NextDouble();

        return values;
    }

    /// <summary>
    /// Per-state brushes and pens; opacity is quantized into levels so all pens are built once.
    /// </summary>
    private sealed class Palette
    {
        private const int Levels = 14;
        private const int RingWeights = 3;
        internal const int RingVariants = 6;

        // Dash pattern per ring variant.
        private static readonly double[][] DashPatterns =
        [
            [22, 14, 6, 10], [34, 20], [14, 9, 26, 12], [45, 26], [9, 7, 20, 11, 5, 14],
            [28, 13, 7, 18]
        ];

        // Per-variant dash offset, so neighbouring rings do not dash in step.
        private static readonly double[] DashOffsets = [0, 9, 3.5, 17, 6, 12];

        // Stroke width and white tint per ring weight.
        private static readonly double[] RingWidths = [0.9, 1.4, 2.1];
        private static readonly double[] RingTints = [0.14, 0.26, 0.4];

        /// <summary>
        /// 6 variants × 3 weights × 14 levels = 252 ring pens per palette, all frozen and built
        /// once per state.
        /// </summary>
        private readonly Pen[] _ringPens = new Pen[RingVariants * RingWeights * Levels];
        private readonly Pen[] _fiberPens = new Pen[Levels];
        private readonly Pen[] _sparkPens = new Pen[Levels];
        private readonly Pen[] _sparkGlowPens = new Pen[Levels];

        private Palette(Color color, Color rim, bool cold, bool alive)
        {
            // Cold Idle stays nearly invisible against the wallpaper, so rings fade into nothing.
            var luminance = cold ? 0.3 : 1;

            Body = BuildBodyBrush(color, rim, cold, alive);
            Glow = BuildGlowBrush(color, rim, cold, alive);
            Mouths = BuildMouthBrush(color, cold);
            CoreGlow = BuildCoreGlowBrush(color, cold);
            CoreFlare = BuildCoreFlareBrush(color, cold);
            CoreHot = BuildCoreHotBrush(color, cold);

            for (var level = 0; level < Levels; level++)
            {
                var alpha = (level + 1d) / Levels;
                _fiberPens[level] = MakePen(Mix(color, Colors.White, cold ? 0.08 : 0.42),
                    alpha * 0.72 * luminance, cold ? 0.9 : 1.05, null, 0);
                _sparkPens[level] = MakePen(Mix(color, Colors.White, 0.82), alpha, 1.5, null, 0);
                _sparkGlowPens[level] = MakePen(color, alpha, 4.4, null, 0);

                for (var variant = 0; variant < RingVariants; variant++)
                {
                    for (var weight = 0; weight < RingWeights; weight++)
                    {
                        var tint = Mix(color, Colors.White, RingTints[weight]);
                        _ringPens[Index(variant, weight, level)] = MakePen(tint, alpha * luminance,
                            RingWidths[weight], DashPatterns[variant], DashOffsets[variant]);
                    }
                }
            }
        }

        /// <summary>
        /// These instances must stay below DashPatterns, DashOffsets, RingWidths and RingTints.
        /// Static fields initialize in textual order, so moving them up would build pens from null
        /// arrays.
        /// </summary>
        internal static readonly Palette Idle = new(IdleColor, IdleRimColor, cold: true, alive: true);
        internal static readonly Palette Pending = new(PendingColor, RimColor, cold: false, alive: true);
        internal static readonly Palette Running = new(RunningColor, RimColor, cold: false, alive: true);
        internal static readonly Palette Failed = new(FailedColor, FailedRimColor, cold: false, alive: false);

        /// <summary>
        /// Fiber body: transparent edges, rim-tinted shoulders and a bright core line.
        /// Colors match across states; only active hue differs.
        /// </summary>
        internal Brush Body { get; }

        internal Brush Glow { get; }

        internal Brush Mouths { get; }

        internal Brush CoreGlow { get; }

        internal Brush CoreFlare { get; }

        internal Brush CoreHot { get; }

        internal Pen? RingPen(double alpha, int weight, int variant)
        {
            var level = Level(alpha);
            return level < 0 ? null : _ringPens[Index(Math.Clamp(variant, 0, RingVariants - 1),
                Math.Clamp(weight, 0, RingWeights - 1), level)];
        }

        internal Pen? FiberPen(double alpha)
        {
            var level = Level(alpha);
            return level < 0 ? null : _fiberPens[level];
        }

        internal Pen? SparkPen(double alpha)
        {
            var level = Level(alpha);
            return level < 0 ? null : _sparkPens[level];
        }

        internal Pen? SparkGlowPen(double alpha)
        {
            var level = Level(alpha);
            return level < 0 ? null : _sparkGlowPens[level];
        }

        /// <summary>
        /// Layout is variant-major, then weight, then level. It must agree with the array size
        /// above.
        /// </summary>
        private static int Index(int variant, int weight, int level) => ((variant * RingWeights) + weight) * Levels + level;

        private static int Level(double alpha)
        {
            if (alpha <= 0.02)
                return -1;

            // Alpha is quantized into Levels steps so the pen count stays small.
            var value = (int)Math.Round(Math.Clamp(alpha, 0, 1) * Levels) - 1;
            return value < 0 ? -1 : value;
        }

        private static Pen MakePen(Color color, double alpha, double thickness, double[]? dashes, double dashOffset)
        {
            var brush = new SolidColorBrush(WithAlpha(color, alpha));
            brush.Freeze();
            var pen = new Pen(brush, thickness)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            };

            if (dashes is not null)
            {
                pen.DashStyle = new DashStyle(dashes, dashOffset);
                pen.DashCap = PenLineCap.Round;
            }

            pen.Freeze();
            return pen;
        }

        /// <summary>
        /// Vertical gradient for the fiber body: bright core, translucent rim.
        /// Brighter in live states, muted in idle.
        /// </summary>
        private static Brush BuildBodyBrush(Color color, Color rim, bool cold, bool alive)
        {
            // The gain scales every stop, so idle keeps the same shape at about 40% opacity.
            var gain = cold ? 0.42 : 1d;
            var bright = cold ? Mix(color, Colors.White, 0.18) : Mix(color, Colors.White, alive ? 0.86 : 0.45);
            var fill = cold ? color : Mix(color, Colors.White, alive ? 0.12 : 0.04);
            var core = alive ? 0.82 : 0.62;

            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1)
            };
            // The default relative mapping stretches this vertical gradient over each geometry's
            // own box. Since every body is symmetric about the axis, offset 0.50 always lands on
            // the axis, even for the broken halves.
            brush.GradientStops.Add(new GradientStop(WithAlpha(rim, 0), 0));
            brush.GradientStops.Add(new GradientStop(WithAlpha(rim, 0.34 * gain), 0.09));
            brush.GradientStops.Add(new GradientStop(WithAlpha(Mix(rim, color, 0.5), 0.36 * gain), 0.28));
            brush.GradientStops.Add(new GradientStop(WithAlpha(fill, 0.48 * gain), 0.42));
            brush.GradientStops.Add(new GradientStop(WithAlpha(bright, core * gain), 0.50));
            brush.GradientStops.Add(new GradientStop(WithAlpha(fill, 0.48 * gain), 0.58));
            brush.GradientStops.Add(new GradientStop(WithAlpha(Mix(rim, color, 0.5), 0.36 * gain), 0.72));
            brush.GradientStops.Add(new GradientStop(WithAlpha(rim, 0.34 * gain), 0.91));
            brush.GradientStops.Add(new GradientStop(WithAlpha(rim, 0), 1));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Horizontal tint near both ends: port toward the device, port toward the balancer.
        /// </summary>
        private static Brush BuildMouthBrush(Color color, bool cold)
        {
            var gain = cold ? 0.35 : 1d;

            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0.5),
                EndPoint = new Point(1, 0.5)
            };
            // Only the full-width body is painted with this brush, so offsets 0.09 and 0.91 sit
            // near the two ends.
            brush.GradientStops.Add(new GradientStop(WithAlpha(color, 0), 0));
            brush.GradientStops.Add(new GradientStop(WithAlpha(color, 0.26 * gain), 0.09));
            brush.GradientStops.Add(new GradientStop(WithAlpha(color, 0), 0.34));
            brush.GradientStops.Add(new GradientStop(WithAlpha(color, 0), 0.66));
            brush.GradientStops.Add(new GradientStop(WithAlpha(color, 0.26 * gain), 0.91));
            brush.GradientStops.Add(new GradientStop(WithAlpha(color, 0), 1));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Soft wide halo drawn under the body, tinted toward the brand blue in live states.
        /// </summary>
        private static Brush BuildGlowBrush(Color color, Color rim, bool cold, bool alive)
        {
            var gain = cold ? 0.4 : 1d;
            // The failed palette is built with alive false, so its aura leans toward the dark rim
            // and not toward the brand blue.
            var aura = alive ? Mix(color, BrandColor, 0.55) : Mix(color, rim, 0.5);

            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1)
            };
            brush.GradientStops.Add(new GradientStop(WithAlpha(aura, 0), 0));
            brush.GradientStops.Add(new GradientStop(WithAlpha(aura, 0.006 * gain), 0.16));
            brush.GradientStops.Add(new GradientStop(WithAlpha(aura, 0.020 * gain), 0.30));
            brush.GradientStops.Add(new GradientStop(WithAlpha(color, 0.055 * gain), 0.41));
            brush.GradientStops.Add(new GradientStop(WithAlpha(Mix(color, Colors.White, 0.40), 0.11 * gain), 0.50));
            brush.GradientStops.Add(new GradientStop(WithAlpha(color, 0.055 * gain), 0.59));
            brush.GradientStops.Add(new GradientStop(WithAlpha(aura, 0.020 * gain), 0.70));
            brush.GradientStops.Add(new GradientStop(WithAlpha(aura, 0.006 * gain), 0.84));
            brush.GradientStops.Add(new GradientStop(WithAlpha(aura, 0), 1));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Wide lens flare drawn before the hot core, so the core stays crisp on top.
        /// </summary>
        private static Brush BuildCoreFlareBrush(Color color, bool cold)
        {
            var brush = new RadialGradientBrush
            {
                GradientOrigin = new Point(0.5, 0.5),
                Center = new Point(0.5, 0.5),
                RadiusX = 0.5,
                RadiusY = 0.5
            };

            var gain = cold ? 0.18 : 1d;
            brush.GradientStops.Add(new GradientStop(WithAlpha(Colors.White, 0.58 * gain), 0));
            brush.GradientStops.Add(new GradientStop(WithAlpha(Mix(color, Colors.White, 0.75), 0.36 * gain), 0.22));
            brush.GradientStops.Add(new GradientStop(WithAlpha(Mix(color, Colors.White, 0.45), 0.19 * gain), 0.44));
            brush.GradientStops.Add(new GradientStop(WithAlpha(Mix(color, Colors.White, 0.20), 0.08 * gain), 0.68));
            brush.GradientStops.Add(new GradientStop(WithAlpha(color, 0.02 * gain), 0.86));
            brush.GradientStops.Add(new GradientStop(WithAlpha(color, 0), 1));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Airy ambient halo around the core.
        /// </summary>
        private static Brush BuildCoreGlowBrush(Color color, bool cold)
        {
            var gain = cold ? 0.25 : 1d;

            var brush = new RadialGradientBrush
            {
                GradientOrigin = new Point(0.5, 0.5),
                Center = new Point(0.5, 0.5),
                RadiusX = 0.5,
                RadiusY = 0.5
            };
            brush.GradientStops.Add(new GradientStop(WithAlpha(Colors.White, 0.62 * gain), 0));
            brush.GradientStops.Add(new GradientStop(WithAlpha(Mix(color, Colors.White, 0.72), 0.44 * gain), 0.22));
            brush.GradientStops.Add(new GradientStop(WithAlpha(color, 0.26 * gain), 0.45));
            brush.GradientStops.Add(new GradientStop(WithAlpha(Mix(color, BrandColor, 0.6), 0.12 * gain), 0.70));
            brush.GradientStops.Add(new GradientStop(WithAlpha(Mix(color, BrandColor, 0.6), 0.03 * gain), 0.88));
            brush.GradientStops.Add(new GradientStop(WithAlpha(BrandColor, 0), 1));
            brush.Freeze();
            return brush;
        }

        private static Brush BuildCoreHotBrush(Color color, bool cold)
        {
            var brush = new RadialGradientBrush
            {
                GradientOrigin = new Point(0.5, 0.5),
                Center = new Point(0.5, 0.5),
                RadiusX = 0.5,
                RadiusY = 0.5
            };

            if (cold)
            {
                brush.GradientStops.Add(new GradientStop(WithAlpha(Mix(color, Colors.White, 0.45), 0.50), 0));
                brush.GradientStops.Add(new GradientStop(WithAlpha(color, 0.28), 0.50));
                brush.GradientStops.Add(new GradientStop(WithAlpha(color, 0), 1));
            }
            else
            {
                brush.GradientStops.Add(new GradientStop(WithAlpha(Colors.White, 1), 0));
                brush.GradientStops.Add(new GradientStop(WithAlpha(Colors.White, 0.88), 0.24));
                brush.GradientStops.Add(new GradientStop(WithAlpha(Mix(color, Colors.White, 0.8), 0.62), 0.46));
                brush.GradientStops.Add(new GradientStop(WithAlpha(Mix(color, Colors.White, 0.55), 0.32), 0.66));
                brush.GradientStops.Add(new GradientStop(WithAlpha(Mix(color, Colors.White, 0.3), 0.12), 0.83));
                brush.GradientStops.Add(new GradientStop(WithAlpha(color, 0), 1));
            }

            brush.Freeze();
            return brush;
        }

        private static Color Mix(Color a, Color b, double t)
        {
            t = Math.Clamp(t, 0, 1);
            // Interpolating between two bytes stays inside 0..255, so the casts cannot overflow
            // once t is clamped.
            return Color.FromRgb(
                (byte)Math.Round(a.R + (b.R - a.R) * t),
                (byte)Math.Round(a.G + (b.G - a.G) * t),
                (byte)Math.Round(a.B + (b.B - a.B) * t));
        }

        private static Color WithAlpha(Color color, double alpha)
            => Color.FromArgb((byte)Math.Clamp(Math.Round(alpha * 255), 0, 255), color.R, color.G, color.B);
    }

    /// <summary>
    /// Traffic particle: progress along the fiber, direction side, cross-axis offset, speed and brightness.
    /// </summary>
    private struct Spark
    {
        public double U;
        public double Side;
        public double Offset;
        public double Speed;
        public double Brightness;
    }

    /// <summary>
    /// Test hook: advance animation clock by delta seconds without a real WPF timer tick.
    /// The timer only calls the same private Advance path.
    /// </summary>
    internal void AdvanceForTest(double seconds) => Advance(seconds);

    /// <summary>
    /// Test hook for render path: synthesizes an OnRender pass into the provided context without a visible window.
    /// Same drawing path as WPF, so tests catch frozen geometry reuse and visual code paths before production.
    /// </summary>
    internal void RenderForTest(DrawingContext drawingContext) => OnRender(drawingContext);
}
