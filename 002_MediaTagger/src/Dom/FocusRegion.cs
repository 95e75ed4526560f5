/*
 * A rectangle on an image in fractions of its width and height. Normalize turns it into a usable
 * region inside the image, and Rotated moves it along with a picture turned by quarter turns.
 */
using System;

namespace MediaTagger.Dom
{
    /// <summary>
    /// A region of an image, relative to the image size (0..1 on both axes).
    /// </summary>
    public class FocusRegion
    {
        /// <summary>
        /// Smallest width or height, as a fraction of the image side, that Normalize still accepts.
        /// </summary>
        public const double MinSize = 0.02;

        public double X { get; set; }
        public double Y { get; set; }
        public double W { get; set; }
        public double H { get; set; }

        public FocusRegion()
        {
        }

        public FocusRegion(double x, double y, double w, double h)
        {
            X = x;
            Y = y;
            W = w;
            H = h;
        }

        public FocusRegion Clone()
        {
            return new FocusRegion(X, Y, W, H);
        }

        /// <summary>Turn negative sizes into positive ones and clamp the region to the image;
        /// false when the region is too small to be used</summary>
        public bool Normalize()
        {
            // The two edges on each axis are sorted before clamping, so a region drawn backwards
            // also works: X=0.5, W=-0.3 gives left 0.2, right 0.5, so X=0.2 and W=0.3.
            double left = Math.Clamp(Math.Min(X, X + W), 0d, 1d);
            double right = Math.Clamp(Math.Max(X, X + W), 0d, 1d);
            double top = Math.Clamp(Math.Min(Y, Y + H), 0d, 1d);
            double bottom = Math.Clamp(Math.Max(Y, Y + H), 0d, 1d);
            X = left;
            Y = top;
            W = right - left;
            H = bottom - top;
            return W >= MinSize && H >= MinSize;
        }

        /// <summary>The region as it lies after the image is rotated clockwise by the given quarter turns</summary>
        public FocusRegion Rotated(int quarterTurns)
        {
            FocusRegion r = Clone();
            // Maps any count onto 0..3, so a negative count turns the other way: -1 gives (-1+4)%4
            // = 3.
            int turns = (quarterTurns % 4 + 4) % 4;
            // Each clockwise quarter turn maps (x,y,w,h) to (1-y-h, x, h, w): (0.1,0.2,0.3,0.4)
            // becomes (0.4,0.1,0.4,0.3).
            for (int i = 0; i < turns; i++)
                r = new FocusRegion(1d - r.Y - r.H, r.X, r.H, r.W);
            return r;
        }
    }
}
