/*
 * An image file paired with its focus regions, as an immutable record.
 */
using System.IO;
using MediaTagger.Dom;

namespace MediaTagger.Controls;

public sealed record CollageItem(FileInfo File, IReadOnlyList<FocusRegion> Regions);
