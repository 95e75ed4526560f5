/*
 * The transition between two frames of a slideshow player. Start keeps the frame shown before and
 * resolves the chosen kind; for SlideTransitions.Seconds after that, Paint draws the new content
 * into a bitmap and composes it with the old frame by the eased progress. A still picture can be
 * held and painted when nothing is animated.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using MediaTagger.Dom;
using MediaTagger.Services;

namespace MediaTagger.Controls;

internal sealed class SlideTransitionState : IDisposable
{
    private Bitmap? _from;
    private Bitmap? _still;
    private SlideTransitionStep _step;

    /// <summary>True while a still picture is held.</summary>
    public bool HasStill => _still != null;

    /// <summary>True while a transition runs at <paramref name="t"/> seconds after Start; a finished one is dropped.</summary>
    public bool Update(double t)
    {
        if (_from == null)
            return false;
        if (t < SlideTransitions.Seconds)
            return true;
        Stop();
        return false;
    }

    /// <summary>Starts a transition away from <paramref name="from"/>, which this state now owns; null or None is a cut.</summary>
    public void Start(Bitmap? from, SlideTransition kind)
    {
        Reset();
        _step = SlideTransitions.Resolve(kind, _step.Kind);
        if (_step.Kind == SlideTransition.None)
            from?.Dispose();
        else
            _from = from;
    }

    public void Stop()
    {
        _from?.Dispose();
        _from = null;
    }

    /// <summary>Holds <paramref name="still"/>, which this state now owns.</summary>
    public void SetStill(Bitmap still)
    {
        _still?.Dispose();
        _still = still;
    }

    public void Reset()
    {
        Stop();
        _still?.Dispose();
        _still = null;
    }

    public void PaintStill(Graphics g)
    {
        if (_still != null)
            g.DrawImage(_still, 0, 0, _still.Width, _still.Height);
    }

    /// <summary>Paints the content, over the old frame as the transition at <paramref name="t"/> seconds dictates.</summary>
    public void Paint(Graphics g, Size size, Color back, double t, Action<Graphics> content)
    {
        var from = _from;
        using var to = from == null ? null : Capture(size, content);
        if (from == null || to == null)
        {
            content(g);
            return;
        }

        double p = SlideTransitions.Ease(t / SlideTransitions.Seconds);
        int w = size.Width, h = size.Height;
        // The offset of a frame entering from the side the direction names, p = 0 fully outside.
        Point Offset(double remaining) => _step.Direction switch
        {
            SlideDirection.Left => new Point((int)(w * remaining), 0),
            SlideDirection.Right => new Point((int)(-w * remaining), 0),
            SlideDirection.Up => new Point(0, (int)(h * remaining)),
            _ => new Point(0, (int)(-h * remaining)),
        };

        g.Clear(back);
        switch (_step.Kind)
        {
            case SlideTransition.FadeThroughBlack:
                // The old frame fades out to the background in the first half, the new one fades in in the second.
                if (p < 0.5)
                    DrawFaded(g, from, 1 - p * 2);
                else
                    DrawFaded(g, to, p * 2 - 1);
                break;
            case SlideTransition.SlideIn:
                g.DrawImage(from, 0, 0, w, h);
                g.DrawImage(to, new Rectangle(Offset(1 - p), size));
                break;
            case SlideTransition.Push:
                var offset = Offset(1 - p);
                g.DrawImage(to, new Rectangle(offset, size));
                g.DrawImage(from, new Rectangle(new Point(offset.X - Math.Sign(offset.X) * w, offset.Y - Math.Sign(offset.Y) * h), size));
                break;
            case SlideTransition.ZoomIn:
                g.DrawImage(from, 0, 0, w, h);
                var zoomed = new Rectangle((int)(w * (1 - p) / 2), (int)(h * (1 - p) / 2), Math.Max(1, (int)(w * p)), Math.Max(1, (int)(h * p)));
                DrawFaded(g, to, p, zoomed);
                break;
            case SlideTransition.Wipe:
                g.DrawImage(from, 0, 0, w, h);
                var shown = Offset(1 - p);
                var clip = new Rectangle(shown, size);
                g.SetClip(clip);
                g.DrawImage(to, 0, 0, w, h);
                g.ResetClip();
                break;
            case SlideTransition.Circle:
                g.DrawImage(from, 0, 0, w, h);
                double radius = Math.Sqrt(w * w + h * h) / 2 * p;
                using (var path = new GraphicsPath())
                {
                    path.AddEllipse((float)(w / 2.0 - radius), (float)(h / 2.0 - radius), (float)(radius * 2), (float)(radius * 2));
                    g.SetClip(path);
                    g.DrawImage(to, 0, 0, w, h);
                    g.ResetClip();
                }
                break;
            default:
                g.DrawImage(from, 0, 0, w, h);
                DrawFaded(g, to, p);
                break;
        }
    }

    private static void DrawFaded(Graphics g, Image image, double opacity, Rectangle? target = null)
    {
        var matrix = new ColorMatrix { Matrix33 = (float)Math.Clamp(opacity, 0, 1) };
        using var attributes = new ImageAttributes();
        attributes.SetColorMatrix(matrix);
        g.DrawImage(image, target ?? new Rectangle(0, 0, image.Width, image.Height), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, attributes);
    }

    /// <summary>What <paramref name="paint"/> draws on a bitmap of <paramref name="size"/>; null for an empty size.</summary>
    public static Bitmap? Capture(Size size, Action<Graphics> paint)
    {
        if (size.Width < 1 || size.Height < 1)
            return null;
        var bitmap = new Bitmap(size.Width, size.Height);
        using (var g = Graphics.FromImage(bitmap))
            paint(g);
        return bitmap;
    }

    public void Dispose() => Reset();
}
