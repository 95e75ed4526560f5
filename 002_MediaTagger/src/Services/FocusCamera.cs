/*
 * Plans a pan-and-zoom path over an image as a list of steps, each a glide to a target view
 * followed by a hold, and replays that plan by time. The constructor picks one of three plans: a
 * single still hold on the whole image, one slow drift towards a random point, or an intro, one
 * stop per region and a glide back to the whole image. Evaluate walks the steps from the
 * whole-image view, adding up their times until it reaches t. PlannedSeconds works out the same
 * total from counts alone, without building a plan.
 */
using MediaTagger.Dom;

namespace MediaTagger.Services;

/// <summary>
/// Pan-and-zoom camera over an image. The view rectangle is the camera's field
/// of view: it shows everything inside it, stretched to fill the picture area,
/// so zooming in magnifies and zooming out reduces. The camera opens on the
/// whole image, glides to each region in turn and dwells on it, then glides
/// back to the whole image. Without regions it either holds the whole image
/// still or drifts slowly towards a random point.
/// </summary>
public sealed class FocusCamera
{
    /// <summary>Seconds spent gliding from one view to the next.</summary>
    public const double MoveSeconds = 1.6;

    /// <summary>Seconds the whole image is shown before the first move.</summary>
    public const double IntroSeconds = 0.8;

    /// <summary>Seconds the whole image is held after the last move.</summary>
    public const double OutroHoldSeconds = 0.4;

    /// <summary>
    /// Region views get 15% extra room around the region's box.
    /// </summary>
    private const double RegionMargin = 1.15;
    /// <summary>
    /// A region view is never narrower than a tenth of the whole-image view's width.
    /// </summary>
    private const double MaxMagnification = 10;
    /// <summary>
    /// The drift target is 0.9 of the whole-image width, a slight zoom in.
    /// </summary>
    private const double DriftZoom = 0.9;

    private readonly double _imageWidth;
    private readonly double _imageHeight;
    private readonly double _aspect;
    private readonly FocusView _start;
    private readonly List<Step> _steps = [];

    public FocusCamera(
        double imageWidth,
        double imageHeight,
        double viewAspect,
        IReadOnlyList<FocusRegion> regions,
        double dwellSeconds,
        double plainSeconds,
        bool drift = true,
        Random? random = null)
    {
        // Sizes of at least 1 keep every view width positive, which the logarithms in Evaluate
        // need.
        _imageWidth = Math.Max(1, imageWidth);
        _imageHeight = Math.Max(1, imageHeight);
        // Zero, negative, NaN or infinite aspects fall back to 1, a square view, because widths
        // are later divided by the aspect.
        _aspect = viewAspect > 0 && !double.IsNaN(viewAspect) && !double.IsInfinity(viewAspect)
            ? viewAspect
            : 1;
        var fit = FitView();
        _start = fit;

        if (regions.Count == 0 && !drift)
        {
            IsStatic = true;
            _steps.Add(new Step(fit, 0, plainSeconds));
        }
        else if (regions.Count == 0)
        {
            var rng = random ?? SharedRandom;
            // The target centre lies in the middle band of each dimension, 35% to 65%, so a
            // 4000-pixel-wide image gives an x between 1400 and 2600 before KeepInside adjusts it.
            var target = KeepInside(new FocusView(
                _imageWidth * (0.35 + (rng.NextDouble() * 0.3)),
                _imageHeight * (0.35 + (rng.NextDouble() * 0.3)),
                fit.Width * DriftZoom));
            // The whole of plainSeconds is spent gliding from the whole-image view to the target,
            // with no hold afterwards.
            _steps.Add(new Step(target, plainSeconds, 0));
        }
        else
        {
            // A zero move time shows the whole image at once, as a hold.
            _steps.Add(new Step(fit, 0, IntroSeconds));
            foreach (var region in regions)
                _steps.Add(new Step(RegionView(region), MoveSeconds, dwellSeconds));
            _steps.Add(new Step(fit, MoveSeconds, OutroHoldSeconds));
        }
        // This equals PlannedSeconds for the same inputs: two regions with a 3-second dwell give
        // 0.8 + 2 × 4.6 + 1.6 + 0.4 = 12.
        TotalSeconds = _steps.Sum(t => t.MoveSeconds + t.HoldSeconds);
    }

    public double TotalSeconds { get; }
    public bool IsStatic { get; }

    /// <summary>The total planned duration for these inputs, the same a camera built from them would take.</summary>
    public static double PlannedSeconds(int regionCount, double dwellSeconds, double plainSeconds)
    {
        if (regionCount == 0)
            return plainSeconds;
        return IntroSeconds + (regionCount * (MoveSeconds + dwellSeconds)) + MoveSeconds + OutroHoldSeconds;
    }

    /// <summary>The camera view at <paramref name="t"/> seconds.</summary>
    public FocusView Evaluate(double t)
    {
        // Each glide starts from the previous step's target, and the first one starts from the
        // whole-image view.
        var from = _start;
        var clock = 0.0;
        foreach (var step in _steps)
        {
            // For t at or past the clock, a step with zero move time never enters this branch and
            // goes straight to its hold.
            if (t < clock + step.MoveSeconds)
            {
                double m = (t - clock) / step.MoveSeconds;
                // Smootherstep, 6m⁵ − 15m⁴ + 10m³: it is 0 at m = 0 and 1 at m = 1, and the motion
                // eases in and out; m = 0.5 gives 0.5.
                var eased = m * m * m * ((m * ((m * 6) - 15)) + 10);
                return new(
                    from.Cx + ((step.Target.Cx - from.Cx) * eased),
                    from.Cy + ((step.Target.Cy - from.Cy) * eased),
                    Math.Exp(Math.Log(from.Width) + ((Math.Log(step.Target.Width) - Math.Log(from.Width)) * eased)));
            }
            clock += step.MoveSeconds;
            if (t < clock + step.HoldSeconds)
                return step.Target;
            clock += step.HoldSeconds;
            from = step.Target;
        }
        // Any t at or beyond TotalSeconds holds the last target.
        return from;
    }

    /// <summary>
    /// The width makes the whole image fit: a 4000×3000 image at aspect 16/9 gives max(4000, 5333)
    /// = 5333, showing the full height with room at the sides.
    /// </summary>
    private FocusView FitView() => new(
        _imageWidth / 2,
        _imageHeight / 2,
        Math.Max(_imageWidth, _imageHeight * _aspect));

    /// <summary>
    /// The view for a region: the region's own bounding box widened to the
    /// view's aspect with a margin, kept between the maximum magnification and
    /// the whole image, and kept inside the image.
    /// </summary>
    private FocusView RegionView(FocusRegion r)
    {
        var w = r.W * _imageWidth;
        var h = r.H * _imageHeight;
        var fit = FitView();
        // Example: a region 0.1 × 0.2 of a 4000×3000 image is 400 × 600 pixels; at aspect 16/9 the
        // height needs a width of 1067, which with the margin becomes 1227.
        var margined = Math.Max(w, h * _aspect) * RegionMargin;
        // For that image the width is kept between 533 (a tenth of 5333) and 5333.
        margined = Math.Clamp(margined, fit.Width / MaxMagnification, fit.Width);
        return KeepInside(new FocusView(
            (r.X + r.W / 2) * _imageWidth,
            (r.Y + r.H / 2) * _imageHeight,
            margined));
    }

    /// <summary>
    /// Moves the centre so the view's edges stay within the image; along an axis where the view is
    /// larger than the image, the view is centred on that axis instead.
    /// </summary>
    private FocusView KeepInside(FocusView v)
    {
        var hw = v.Width / 2;
        var hh = (v.Width / _aspect) / 2;
        return new(
            v.Width <= _imageWidth ? Math.Clamp(v.Cx, hw, _imageWidth - hw) : _imageWidth / 2,
            (v.Width / _aspect) <= _imageHeight ? Math.Clamp(v.Cy, hh, _imageHeight - hh) : _imageHeight / 2,
            v.Width);
    }

    /// <summary>One leg of the journey: glide to <paramref name="Target"/>, then dwell.</summary>
    private readonly record struct Step(FocusView Target, double MoveSeconds, double HoldSeconds);

    private static readonly Random SharedRandom = new();
}
