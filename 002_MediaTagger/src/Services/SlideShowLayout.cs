/*
 * Lays out up to six pictures inside a display rectangle, given only their aspect ratios. Compute
 * cleans the ratios, then FindBest builds every guillotine tree bottom-up over every subset of
 * pictures. Each Node carries linear width and height relations, so a tree's full size follows
 * from a single dimension. Each complete tree is scaled to the display, measured and scored, and
 * ties go to the tree with the fewest index inversions. Place walks the winning tree with Split
 * and rounds tile edges to pixels; if the gap blocks every fit the search is rerun without it, and
 * zero-size tiles come back when nothing fits.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace MediaTagger.Services
{
    /// <summary>
    /// One picture after the layout, in display (tile) pixel coordinates.
    /// </summary>
    public readonly record struct SlideShowTile(int Index, int X, int Y, int Width, int Height);

    /// <summary>
    /// Arranges up to six pictures in a tile mosaic.
    ///
    /// The layout is a guillotine arrangement: every picture sits in a slot that is formed by cutting the
    /// rectangle into two parts side by side or one above the other - recursively. Every call computes the
    /// layout from scratch.
    ///
    /// Every guillotine tree over the pictures is tried; the whole mosaic is scaled to fit the display
    /// and centred in it.
    ///
    /// The objective is area * (min_area / avg_area) ^ BalanceWeight:
    /// the total area is the dominant term, yet the exponent keeps a big difference in size from being
    /// bought with a little more area - so an arrangement in which every picture is of similar size is
    /// preferred over one that squeezes a picture into a tiny slot.
    /// </summary>
    public static class SlideShowLayout
    {
        /// <summary>
        /// Caps the subset table in FindBest at 1 &lt;&lt; 6 = 64 entries; the number of trees per
        /// subset grows quickly with the picture count.
        /// </summary>
        public const int MaxImages = 6;

        private const double MinRatio = 0.05d;
        private const double MaxRatio = 20d;

        // Exponent of the balance term. 0 = pure area (degenerates to a strip when sizes differ), 1 = pure
        // balance (min/avg weighs as much as the area itself).
        private const double BalanceWeight = 0.5d;

        /// <summary>
        /// Computes the tile of every picture inside a display of width x height.
        /// The result is ordered like <paramref name="aspectRatios"/>; <paramref name="gap"/> is the spacing
        /// in pixels between neighbouring tiles.
        /// </summary>
        public static IReadOnlyList<SlideShowTile> Compute(
            IReadOnlyList<double> aspectRatios, int width, int height, int gap = 0)
        {
            ArgumentNullException.ThrowIfNull(aspectRatios);

            int count = aspectRatios.Count;
            // More pictures than MaxImages throw rather than being cut off.
            if (count > MaxImages)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(aspectRatios), $"At most {MaxImages} pictures can be arranged, got {count}.");
            }

            if (count == 0)
            {
                return Array.Empty<SlideShowTile>();
            }

            double[] ratios = new double[count];
            for (int i = 0; i < count; i++)
            {
                double ratio = aspectRatios[i];
                // NaN, infinite, zero or negative ratios fall back to square (1); valid ones are
                // clamped, e.g. 0.01 becomes 0.05 and 50 becomes 20.
                ratios[i] = double.IsNaN(ratio) || double.IsInfinity(ratio) || ratio <= 0d
                    ? 1d
                    : Math.Clamp(ratio, MinRatio, MaxRatio);
            }

            var tiles = new SlideShowTile[count];

            // A width or height of zero or less skips the search and falls through to the
            // zero-size tiles.
            bool canFit = width > 0 && height > 0;
            if (canFit)
            {
                // A negative gap is treated as no gap.
                gap = Math.Max(0, gap);

                Fit? best = FindBest(ratios, width, height, gap);
                // With the gap no arrangement may leave every picture a positive size - then retry without it.
                if (best is null && gap > 0)
                {
                    best = FindBest(ratios, width, height, gap: 0);
                }

                if (best is not null)
                {
                    Fit fit = best.Value;
                    // Uses the gap stored in the fit, which is 0 when the retry without a gap
                    // produced it.
                    Place(fit.Root, fit.Gap, fit.X, fit.Y, fit.Width, fit.Height, tiles);
                    return tiles;
                }
            }

            // No usable display size or no arrangement fits:
            // an empty tile per picture, so the caller can still match and place them.
            for (int i = 0; i < count; i++)
            {
                tiles[i] = new SlideShowTile(i, 0, 0, 0, 0);
            }
            return tiles;
        }

        /// <summary>
        /// Fraction of the width x height area covered by the tiles; tiles that overlap each other count as
        /// area twice.
        /// </summary>
        public static double CoveredFraction(IEnumerable<SlideShowTile> tiles, int width, int height)
        {
            // A display with no area gives 0 rather than dividing by zero.
            if (width <= 0 || height <= 0)
            {
                return 0d;
            }

            double sum = 0d;
            foreach (SlideShowTile tile in tiles)
            {
                sum += (double) tile.Width * tile.Height;
            }

            // For example, tiles of 400x300 and 200x300 on an 800x600 display give (120000 +
            // 60000) / 480000 = 0.375.
            return sum / ((double) width * height);
        }

        // Every guillotine tree of the images is built once per group of them with a dynamic program.
        // A group's shapes depend only on its images, not on where they are placed, so they
        // are built up front and every tree is only evaluated against the placement it produces.
        private static Fit? FindBest(double[] ratios, int width, int height, int gap)
        {
            int count = ratios.Length;
            // Indexed by a bit mask of picture indices, so trees[mask] holds every tree over
            // exactly those pictures; masks run upward, and both halves of a split are smaller
            // than their mask, so they are filled before use.
            var trees = new List<Node>[1 << count];

            for (int mask = 1; mask < trees.Length; mask++)
            {
                List<Node> list = trees[mask] = new List<Node>();

                // mask & -mask isolates the lowest set bit, e.g. 0b110 gives 0b010; a mask equal
                // to that bit holds one picture and becomes a leaf.
                int bit = mask & -mask;
                if (mask == bit)
                {
                    int index = Convert.ToString(mask, 2).Length - 1;
                    list.Add(Leaf(index, ratios[index]));
                    continue;
                }

                int rest = mask ^ bit;
                // (part - 1) & rest walks every subset of rest downward and ends with 0; the
                // lowest picture always stays in first, so each split of the set is visited once,
                // and a mirrored split would give the same tile sizes and score. E.g. mask 0b101
                // visits part 0b100 (second empty, skipped), then part 0 (first 0b001, second
                // 0b100).
                for (int part = rest; ; part = (part - 1) & rest)
                {
                    int first = bit | part;
                    int second = rest ^ part;
                    if (second != 0)
                    {
                        foreach (Node a in trees[first])
                        {
                            foreach (Node b in trees[second])
                            {
                                // Each pair of sub-trees is joined both side by side and stacked.
                                list.Add(Join(a, b, true, gap));
                                list.Add(Join(a, b, false, gap));
                            }
                        }
                    }

                    if (part == 0)
                    {
                        break;
                    }
                }
            }

            Fit? best = null;
            double score = 0d;
            // Inversion count of the current best, or -1 while it has not been computed yet.
            int bestInversions = -1;

            // One pass over every tree of all pictures; the best score wins. On a tie the tree whose
            // pictures keep their original order best (fewest inversions) is kept, which makes the
            // choice deterministic. The inversion count is only computed for ties.
            foreach (Node root in trees[trees.Length - 1])
            {
                // Scale the whole mosaic to the display height; if it gets too wide, fit it to the width.
                double mosaicHeight = height;
                // For example, a root with width = 2 * height + 10 on an 800x300 display is 610
                // wide and centred at x = 95; on 500x300 that is too wide, so the width becomes
                // 500 and the height 0.5 * 500 - 5 = 245, centred at y = 27.5.
                double mosaicWidth = root.WidthPerHeight * mosaicHeight + root.WidthOffset;
                if (mosaicWidth > width)
                {
                    mosaicWidth = width;
                    mosaicHeight = root.HeightPerWidth * mosaicWidth + root.HeightOffset;
                }

                // Gap offsets can push these to zero or below; such trees are skipped.
                if (mosaicWidth <= 0d || mosaicHeight <= 0d || double.IsNaN(mosaicWidth) || double.IsNaN(mosaicHeight))
                {
                    continue;
                }

                double sum = 0d;
                double min = double.MaxValue;
                // Measure fails when any tile would get no positive size in this placement.
                if (!Measure(root, mosaicWidth, mosaicHeight, gap, ref sum, ref min))
                {
                    continue;
                }

                double avg = sum / count;
                double balance = min / avg;
                // With weight 0.5, areas of 80000 and 20000 give sum 100000, balance 20000 / 50000
                // = 0.4 and a score of about 63246, while two tiles of 45000 score 90000 and win
                // despite having less area.
                double candidate = sum * Math.Pow(balance, BalanceWeight);

                // Scores within a relative tolerance count as equal.
                double tie = Math.Abs(score) * 1e-9d;
                // A clearly better score replaces the best and drops the cached inversion count.
                if (best is null || candidate > score + tie)
                {
                    score = candidate;
                    bestInversions = -1;
                    best = new Fit(
                        root,
                        gap,
                        (width - mosaicWidth) / 2d,
                        (height - mosaicHeight) / 2d,
                        mosaicWidth,
                        mosaicHeight);
                    continue;
                }

                // Scores clearly below the best are dropped, so whatever passes this check is a
                // tie.
                if (!(candidate >= score - tie))
                {
                    continue;
                }

                if (bestInversions < 0)
                {
                    // Counted only at the first tie against this best.
                    bestInversions = CountInversions(best.Value.Root);
                }

                var inversions = CountInversions(root);
                // Only strictly fewer inversions replace the best, so among trees that remain
                // equal the first one found stays.
                if (inversions < bestInversions)
                {
                    bestInversions = inversions;
                    best = new Fit(
                        root,
                        gap,
                        (width - mosaicWidth) / 2d,
                        (height - mosaicHeight) / 2d,
                        mosaicWidth,
                        mosaicHeight);
                }
            }

            return best;
        }

        // Number of picture pairs whose order in the tree (a cut's first daughter first) is the reverse
        // of their index order.
        private static int CountInversions(Node root)
        {
            var order = new List<int>(MaxImages);
            Collect(root, order);

            // A plain pair count, quadratic but over at most six entries; e.g. the order [2, 0, 1]
            // has the pairs (2, 0) and (2, 1), so 2.
            int pairs = 0;
            for (int i = 0; i < order.Count; i++)
            {
                for (int j = i + 1; j < order.Count; j++)
                {
                    if (order[i] > order[j])
                    {
                        pairs++;
                    }
                }
            }

            return pairs;
        }

        private static void Collect(Node node, List<int> order)
        {
            // Depth-first with the first daughter before the second, which matches the
            // left-to-right or top-to-bottom order used in Place.
            if (node.Leaf >= 0)
            {
                order.Add(node.Leaf);
                return;
            }

            Collect(node.First, order);
            Collect(node.Second, order);
        }

        /// <summary>
        /// A leaf holds a picture index and no daughters; an inner node has two daughters and the
        /// cut direction.
        /// </summary>
        private sealed class Node
        {
            /// <summary>
            /// -1 marks an inner node; Measure, Place and Collect test Leaf &gt;= 0.
            /// </summary>
            public int Leaf = -1;

            public bool SideBySide;
            public Node First = null!;
            public Node Second = null!;

            // Linear relations of the subtree's size, gaps inside it included:
            // width = WidthPerHeight * height + WidthOffset and height = HeightPerWidth * width + HeightOffset.
            public double WidthPerHeight;
            public double WidthOffset;
            public double HeightPerWidth;
            public double HeightOffset;
        }

        /// <summary>
        /// A single picture has no gaps, so both offsets stay 0 and width = ratio * height.
        /// </summary>
        private static Node Leaf(int index, double ratio) => new()
        {
            Leaf = index,
            WidthPerHeight = ratio,
            HeightPerWidth = 1d / ratio,
        };

        private static Node Join(Node first, Node second, bool sideBySide, int gap)
        {
            var node = new Node { First = first, Second = second, SideBySide = sideBySide };

            // Side by side, both daughters share the height, so their widths add and one gap joins
            // them, and the inverse relation is solved from that; e.g. leaves of 1.5 and 0.5 with
            // gap 10 give width = 2 * height + 10 and height = 0.5 * width - 5, so width 210 gives
            // height 100.
            if (sideBySide)
            {
                node.WidthPerHeight = first.WidthPerHeight + second.WidthPerHeight;
                node.WidthOffset = first.WidthOffset + second.WidthOffset + gap;
                node.HeightPerWidth = 1d / node.WidthPerHeight;
                node.HeightOffset = -node.WidthOffset / node.WidthPerHeight;
            }
            else
            {
                // Stacked works the same way with heights: leaves of 1.5 and 0.5 give height =
                // (1/1.5 + 2) * width + gap.
                node.HeightPerWidth = first.HeightPerWidth + second.HeightPerWidth;
                node.HeightOffset = first.HeightOffset + second.HeightOffset + gap;
                node.WidthPerHeight = 1d / node.HeightPerWidth;
                node.WidthOffset = -node.HeightOffset / node.HeightPerWidth;
            }

            return node;
        }

        // Sums the tile areas of a placement and tracks the smallest one; false when any tile
        // would get no positive size.
        private static bool Measure(Node node, double w, double h, int gap, ref double sum, ref double min)
        {
            // A size of zero or less means an earlier split left no room once the gaps were taken
            // off.
            if (w <= 0d || h <= 0d)
            {
                return false;
            }

            if (node.Leaf >= 0)
            {
                double area = w * h;
                sum += area;
                if (area < min)
                {
                    min = area;
                }

                return true;
            }

            (double w1, double h1, double w2, double h2) = Split(node, w, h, gap);
            // && stops at the first failing subtree and leaves sum and min partial; the caller
            // then skips the tree, so they are never used.
            return Measure(node.First, w1, h1, gap, ref sum, ref min)
                && Measure(node.Second, w2, h2, gap, ref sum, ref min);
        }

        private static (double W1, double H1, double W2, double H2) Split(Node node, double w, double h, int gap)
        {
            // The first daughter's size follows from its own relation at the shared dimension, and
            // the second takes what remains after the gap; e.g. side by side with h = 100, w =
            // 260, gap 10 and a first leaf of ratio 1.5, the first is 150 wide and the second 100.
            if (node.SideBySide)
            {
                double width = node.First.WidthPerHeight * h + node.First.WidthOffset;
                return (width, h, w - gap - width, h);
            }

            double height = node.First.HeightPerWidth * w + node.First.HeightOffset;
            return (w, height, w, h - gap - height);
        }

        private static void Place(Node node, int gap, double x, double y, double w, double h, SlideShowTile[] tiles)
        {
            if (node.Leaf >= 0)
            {
                // Edges are rounded instead of sizes, so rounding errors do not add up along a
                // row; e.g. x = 95.4 and w = 150.3 give left 95 and right 246 (from 245.7), a
                // width of 151.
                int left = (int) Math.Round(x);
                int top = (int) Math.Round(y);
                int right = (int) Math.Round(x + w);
                int bottom = (int) Math.Round(y + h);

                tiles[node.Leaf] = new SlideShowTile(node.Leaf, left, top, right - left, bottom - top);
                return;
            }

            (double w1, double h1, double _, double _) = Split(node, w, h, gap);
            Place(node.First, gap, x, y, w1, h1, tiles);

            if (node.SideBySide)
            {
                // The second daughter starts after the first plus the gap and takes the rest of
                // the width or height, the same values Split gives.
                Place(node.Second, gap, x + w1 + gap, y, w - gap - w1, h, tiles);
                return;
            }

            Place(node.Second, gap, x, y + h1 + gap, w, h - gap - h1, tiles);
        }

        /// <summary>
        /// The winning tree, the gap it was scored with, and the mosaic's offset and size in
        /// display pixels.
        /// </summary>
        private readonly record struct Fit(Node Root, int Gap, double X, double Y, double Width, double Height);
    }
}
