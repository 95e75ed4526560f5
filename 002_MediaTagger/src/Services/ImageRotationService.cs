/*
 * Rotates an image file by quarter turns in place, writing the result to a sibling ".rotating"
 * file that then replaces the original, and puts back the original creation and write times. JPEG
 * files keep their pixels: JpegExifOrientation reads the current Orientation tag, Compose adds the
 * turns, and Write either edits the existing entry, adds a new Exif segment, or builds a new first
 * IFD that holds the tag. PNG and bitmap files are decoded with System.Drawing, rotated and saved
 * again. Which path runs depends only on the file extension.
 */
namespace MediaTagger.Services;

/// <summary>
/// Rewrites the file behind an image document, rotating it by whole quarter
/// turns. JPEGs are rotated losslessly by editing the Exif Orientation tag;
/// PNG and bitmap files get their pixels re-encoded.
/// </summary>
public static class ImageRotationService
{
    /// <summary>Whether this class can rotate the file, judged by its extension.</summary>
    public static bool CanRotate(FileInfo fi)
    {
        // The check is case-insensitive, so ".JPG" and ".Png" both qualify.
        var ext = fi.Extension.ToLowerInvariant();
        return IsJpeg(ext) || ext == ".png" || ext == ".bmp";
    }

    private static bool IsJpeg(string ext) => ext is ".jpg" or ".jpeg" or ".jpe" or ".jfif";

    /// <summary>
    /// Rotate <paramref name="fi"/> clockwise by <paramref name="quarterTurns"/>
    /// (90 degrees each); negative values rotate counter-clockwise. Writes to a
    /// sibling temp file then swaps it in, so a failed encode never corrupts
    /// the original. The file's dates are left exactly as they were.
    /// </summary>
    public static void Rotate(FileInfo fi, int quarterTurns)
    {
        // This maps any integer into 0 to 3, even a negative one: -1 gives 3, so one
        // counter-clockwise turn becomes three clockwise, and 5 gives 1.
        var turns = ((quarterTurns % 4) + 4) % 4;
        // Whole turns return before the extension check, so an unsupported file with a multiple of
        // four turns does not throw.
        if (turns == 0)
            return;
        if (!CanRotate(fi))
            throw new NotSupportedException($"{fi.Extension} files cannot be rotated");

        // The dates are read before any write, because the moved-in file brings the temp file's
        // own creation time.
        var created = fi.CreationTimeUtc;
        var modified = fi.LastWriteTimeUtc;
        var target = fi.FullName + ".rotating";
        try
        {
            // The bytes themselves are checked later: Write throws InvalidDataException if a file
            // named as a JPEG does not start like one.
            if (IsJpeg(fi.Extension.ToLowerInvariant()))
            {
                var data = File.ReadAllBytes(fi.FullName);
                var orientation = JpegExifOrientation.Compose(JpegExifOrientation.Read(data), turns);
                File.WriteAllBytes(target, JpegExifOrientation.Write(data, orientation));
            }
            else
            {
                RotatePixels(fi, target, turns);
            }
            // The original is replaced only after the temp file has been written completely.
            File.Move(target, fi.FullName, overwrite: true);
        }
        catch
        {
            // Errors while cleaning up are swallowed so that the rethrow passes on the original
            // failure.
            try
            {
                File.Delete(target);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            throw;
        }
        // The dates are restored only on success; the catch rethrows and skips these lines.
        File.SetCreationTimeUtc(fi.FullName, created);
        File.SetLastWriteTimeUtc(fi.FullName, modified);
        // The FileInfo is refreshed so that its cached size and dates describe the replaced file.
        fi.Refresh();
    }

    private static void RotatePixels(FileInfo fi, string target, int turns)
    {
        // Image.FromStream needs its stream for the image's whole lifetime; the using declarations
        // dispose the image before the stream, and the file itself is read fully into memory
        // first.
        using var stream = new MemoryStream(File.ReadAllBytes(fi.FullName));
        using var image = System.Drawing.Image.FromStream(stream);
        // Any extension other than .png is saved as a bitmap, which covers .bmp, the only other
        // one CanRotate lets through.
        var format = fi.Extension.Equals(".png", StringComparison.OrdinalIgnoreCase)
            ? System.Drawing.Imaging.ImageFormat.Png
            : System.Drawing.Imaging.ImageFormat.Bmp;
        // Rotate270FlipNone turns clockwise by 270 degrees, the same as one counter-clockwise
        // turn, and matches turns = 3.
        image.RotateFlip(turns switch
        {
            1 => System.Drawing.RotateFlipType.Rotate90FlipNone,
            2 => System.Drawing.RotateFlipType.Rotate180FlipNone,
            _ => System.Drawing.RotateFlipType.Rotate270FlipNone,
        });
        image.Save(target, format);
    }
}

/// <summary>Reads and edits the Orientation tag inside a JPEG's Exif block, the way a camera records the way it was turned.</summary>
internal static class JpegExifOrientation
{
    /// <summary>
    /// The Exif Orientation tag number; its value is stored as a 16-bit SHORT, type 3.
    /// </summary>
    private const ushort OrientationTag = 274;
    private const ushort TypeShort = 3;

    /// <summary>
    /// Orientation values form the dihedral group of the square, each element a
    /// 2x2 axis matrix with entries in {-1, 0, 1}. Indexed by value.
    /// </summary>
    private static readonly (int X0, int X1, int Y0, int Y1)[] Matrices =
    [
        (0, 0, 0, 0),     // 0 unused
        (1, 0, 0, 1),     // 1 normal
        (-1, 0, 0, 1),    // 2 mirror horizontal
        (-1, 0, 0, -1),   // 3 rotate 180
        (1, 0, 0, -1),    // 4 mirror vertical
        (0, 1, 1, 0),     // 5
        (0, -1, 1, 0),    // 6 rotate 90
        (0, -1, -1, 0),   // 7
        (0, 1, -1, 0),    // 8 rotate 270
    ];

    /// <summary>The orientation reached by turning an image already in <paramref name="orientation"/> further by <paramref name="quarterTurns"/> 90-degree steps.</summary>
    public static int Compose(int orientation, int quarterTurns)
    {
        // Missing or invalid orientations are treated as normal.
        if (orientation is < 1 or > 8)
            orientation = 1;
        // Each pass maps (X0, X1, Y0, Y1) to (-Y0, -Y1, X0, X1), one clockwise quarter turn: 1,
        // the normal matrix (1,0,0,1), becomes (0,-1,1,0), which is 6, and a second pass gives
        // (-1,0,0,-1), which is 3.
        var current = Matrices[orientation];
        var turns = ((quarterTurns % 4) + 4) % 4;
        for (var i = 0; i < turns; i++)
            current = (-current.Y0, -current.Y1, current.X0, current.X1);
        // The eight matrices are closed under that turn (1→6→3→8→1 and 2→7→4→5→2), so this search
        // finds a match.
        for (var v = 1; v <= 8; v++)
            if (Matrices[v] == current)
                return v;
        return 1;
    }

    /// <summary>Whether the bytes are a JPEG stream.</summary>
    public static bool IsJpeg(byte[] data) => data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8;

    /// <summary>The current Orientation value, 1 when absent.</summary>
    public static int Read(byte[] data)
    {
        var seg = FindExif(data);
        if (seg == null)
            return 1;
        var tiff = ReadTiff(data, seg.Value);
        var entry = tiff.FindEntry(data, OrientationTag);
        if (entry < 0)
            return 1;
        // An IFD entry holds a 2-byte tag, 2-byte type, 4-byte count and 4-byte value field; a
        // single SHORT sits in the first two bytes of that value field.
        var value = tiff.U16(data, entry + 8);
        return value is >= 1 and <= 8 ? value : 1;
    }

    /// <summary>The same JPEG with its Orientation value set.</summary>
    public static byte[] Write(byte[] data, int orientation)
    {
        if (orientation is < 1 or > 8)
            throw new ArgumentOutOfRangeException(nameof(orientation));
        if (!IsJpeg(data))
            throw new InvalidDataException("Not a JPEG file");

        var seg = FindExif(data);
        if (seg == null)
            return InsertExifSegment(data, orientation);

        var tiff = ReadTiff(data, seg.Value);
        var entry = tiff.FindEntry(data, OrientationTag);
        // Edits go to a copy, so the caller's array is left as it was.
        var copy = (byte[])data.Clone();
        if (entry >= 0)
        {
            // The type, count and value are all rewritten, so an entry stored with another type
            // ends up as one SHORT, with the unused half of the value field zeroed.
            tiff.PutU16(copy, entry + 2, TypeShort);
            tiff.PutU32(copy, entry + 4, 1);
            tiff.PutU16(copy, entry + 8, (ushort)orientation);
            tiff.PutU16(copy, entry + 10, 0);
            return copy;
        }
        // When the segment exists but lacks the tag, the IFD has to grow, which
        // AddOrientationEntry handles.
        return AddOrientationEntry(data, seg.Value, tiff, orientation);
    }

    /// <summary>Locate the Exif APP1 segment by walking the JPEG's marker chain.</summary>
    private static Segment? FindExif(byte[] data)
    {
        // The walk starts after the two start-of-image bytes that IsJpeg checks.
        var pos = 2;
        while (pos + 4 <= data.Length)
        {
            if (data[pos] != 0xFF)
                throw new InvalidDataException("Invalid JPEG structure");
            var marker = data[pos + 1];
            if (marker == 0xFF)
            {
                // A repeated 0xFF is fill before a marker, so the walk moves on by one byte.
                pos++;
                continue;
            }
            // Start-of-image, 0x01 and the restart markers stand alone with no length field, so
            // only their two marker bytes are skipped.
            if (marker == 0xD8 || marker == 0x01 || marker is >= 0xD0 and <= 0xD7)
            {
                pos += 2;
                continue;
            }
            if (marker == 0xDA || marker == 0xD9)
                return null;  // start of scan or end of image
            // The big-endian length counts its own two bytes but not the marker, so a length of 16
            // at pos ends the segment at pos + 18.
            var length = (data[pos + 2] << 8) | data[pos + 3];
            var end = pos + 2 + length;
            if (length < 2 || end > data.Length)
                throw new InvalidDataException("Invalid JPEG segment");
            // Only an APP1 segment whose payload starts with the Exif signature and two zero bytes
            // counts; other APP1 segments are skipped.
            if (marker == 0xE1 && length >= 10
                && data[pos + 4] == 0x45 && data[pos + 5] == 0x78 && data[pos + 6] == 0x69 && data[pos + 7] == 0x66
                && data[pos + 8] == 0x00 && data[pos + 9] == 0x00)
            {
                return new Segment(pos, end);
            }
            pos = end;
        }
        return null;
    }

    /// <summary>Insert a fresh APP1 Exif block — a minimal TIFF holding nothing but the orientation — after the leading JFIF segment, if any.</summary>
    private static byte[] InsertExifSegment(byte[] data, int orientation)
    {
        // Motorola byte order, IFD0 at offset 8, one Orientation entry, no next IFD.
        var tiff = new byte[]
        {
            0x4D, 0x4D, 0x00, 0x2A, 0x00, 0x00, 0x00, 0x08,
            0x00, 0x01,
            0x01, 0x12, 0x00, 0x03, 0x00, 0x00, 0x00, 0x01,
            0x00, (byte)orientation, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00,
        };
        // Marker (2) + length (2) + "Exif" and two zero bytes (6) come before the 26-byte TIFF;
        // bytes 8 and 9 stay zero and supply those two zeros.
        var block = new byte[10 + tiff.Length];
        block[0] = 0xFF;
        block[1] = 0xE1;
        // The length field excludes the marker: 36 − 2 = 34 here.
        var length = block.Length - 2;
        block[2] = (byte)(length >> 8);
        block[3] = (byte)length;
        block[4] = 0x45;  // E
        block[5] = 0x78;  // x
        block[6] = 0x69;  // i
        block[7] = 0x66;  // f
        Array.Copy(tiff, 0, block, 10, tiff.Length);

        // A JFIF segment gets to stay first when one is there.
        var at = 2;
        if (data.Length > 6 && data[2] == 0xFF && data[3] == 0xE0)
        {
            // The APP0 segment ends at 2 (start of image) + 2 (marker) + its length, which is
            // where the Exif block goes.
            var jfifLength = (data[4] << 8) | data[5];
            if (4 + jfifLength <= data.Length)
                at = 4 + jfifLength;
        }
        var result = new byte[data.Length + block.Length];
        Array.Copy(data, 0, result, 0, at);
        Array.Copy(block, 0, result, at, block.Length);
        Array.Copy(data, at, result, at + block.Length, data.Length - at);
        return result;
    }

    /// <summary>Write a new IFD0 holding an Orientation entry at the end of the segment, growing the segment as it goes.</summary>
    private static byte[] AddOrientationEntry(byte[] data, Segment seg, Tiff tiff, int orientation)
    {
        // A new IFD is appended at the segment's end, and only the header's IFD0 pointer changes,
        // so every byte before seg.End keeps its position and the existing entries' offsets,
        // counted from the TIFF header, stay valid.
        var ifdPos = tiff.Ifd0;
        var count = tiff.U16(data, tiff.Base + ifdPos);
        var entries = tiff.Base + ifdPos + 2;
        var nextPtr = entries + (count * 12);

        // The new IFD starts word-aligned from the TIFF header; entries stay sorted by tag.
        var pad = (seg.End - tiff.Base) % 2;
        var nextIfdOffset = (seg.End - tiff.Base) + pad;
        // Padding, the 2-byte count, one 12-byte entry per tag and the 4-byte next-IFD pointer:
        // five existing entries at an even offset give 0 + 2 + 72 + 4 = 78 bytes.
        var growth = pad + 2 + ((count + 1) * 12) + 4;
        // seg.Length includes the two marker bytes, which the 16-bit length field does not count.
        if (seg.Length - 2 + growth > 0xFFFF)
            throw new NotSupportedException("The Exif block is too large for another entry");

        var block = new byte[growth];
        var at = pad;
        tiff.PutU16(block, at, (ushort)(count + 1));
        at += 2;
        var inserted = false;
        for (var i = 0; i <= count; i++)
        {
            if (!inserted)
            {
                // The new entry goes before the first tag numbered above 274, or last when there
                // is none, which keeps the tags in ascending order.
                var ours = i == count || tiff.U16(data, entries + (i * 12)) > OrientationTag;
                if (ours)
                {
                    tiff.PutU16(block, at, OrientationTag);
                    tiff.PutU16(block, at + 2, TypeShort);
                    tiff.PutU32(block, at + 4, 1);
                    tiff.PutU16(block, at + 8, (ushort)orientation);
                    at += 12;
                    inserted = true;
                }
            }
            if (i < count)
            {
                Array.Copy(data, entries + (i * 12), block, at, 12);
                at += 12;
            }
        }
        // The copied entries and pointer still point, relative to the header, at data that has not
        // moved.
        Array.Copy(data, nextPtr, block, at, 4);  // keep the next-IFD pointer

        var result = new byte[data.Length + growth];
        Array.Copy(data, 0, result, 0, seg.End);
        Array.Copy(block, 0, result, seg.End, growth);
        Array.Copy(data, seg.End, result, seg.End + growth, data.Length - seg.End);
        var newLength = (seg.Length - 2) + growth;
        // The segment's length field is updated to match the appended bytes, in big-endian order
        // like every JPEG length.
        result[seg.Start + 2] = (byte)(newLength >> 8);
        result[seg.Start + 3] = (byte)newLength;
        // Offset 4 of the TIFF header holds the IFD0 offset, now pointing at the new IFD.
        tiff.PutU32(result, tiff.Base + 4, (uint)nextIfdOffset);
        return result;
    }

    private static Tiff ReadTiff(byte[] data, Segment seg)
    {
        var start = seg.TiffStart;
        // Eight bytes are needed for the byte-order mark, the 0x002A check value and the IFD0
        // offset.
        if (start + 8 > seg.End)
            throw new InvalidDataException("Invalid Exif block");
        bool little;
        // "II" means little-endian and "MM" big-endian; every later read and write goes through
        // this choice.
        if (data[start] == 0x49 && data[start + 1] == 0x49)
            little = true;
        else if (data[start] == 0x4D && data[start + 1] == 0x4D)
            little = false;
        else
            throw new InvalidDataException("Invalid Exif byte order");
        var tiff = new Tiff(start, seg.End, little);
        if (tiff.U16(data, start + 2) != 0x002A)
            throw new InvalidDataException("Invalid Exif header");
        tiff.Ifd0 = (int)tiff.U32(data, start + 4);
        // An IFD0 offset below 8 would fall inside the header; the count, the entries and the next
        // pointer must all fit before the segment end, which keeps FindEntry and
        // AddOrientationEntry inside the segment.
        if (tiff.Ifd0 < 8 || start + tiff.Ifd0 + 2 > seg.End)
            throw new InvalidDataException("Invalid Exif IFD");
        var count = tiff.U16(data, start + tiff.Ifd0);
        if (start + tiff.Ifd0 + 2 + (count * 12) + 4 > seg.End)
            throw new InvalidDataException("Invalid Exif IFD");
        return tiff;
    }

    /// <summary>A located APP1 segment: offset of the 0xFF 0xE1 marker and one past its end.</summary>
    private readonly record struct Segment(int Start, int End)
    {
        /// <summary>
        /// The TIFF header starts after the 2-byte marker, the 2-byte length and the 6-byte
        /// signature.
        /// </summary>
        public int TiffStart => Start + 10;  // marker, length, "Exif" and two nulls
        public int Length => End - Start;
    }

    /// <summary>An Exif block's TIFF header: byte order plus the position of IFD0.</summary>
    private sealed class Tiff(int @base, int end, bool little)
    {
        public int Base { get; } = @base;
        public int End { get; } = end;
        public bool Little { get; } = little;
        /// <summary>
        /// Ifd0 is an offset from Base, not an absolute position in the file.
        /// </summary>
        public int Ifd0 { get; set; }

        /// <summary>
        /// The reads and writes below use the byte order from the header, and positions are
        /// absolute indexes into whichever array is passed in.
        /// </summary>
        public ushort U16(byte[] d, int pos) =>
            Little ? (ushort)(d[pos] | (d[pos + 1] << 8)) : (ushort)((d[pos] << 8) | d[pos + 1]);

        public uint U32(byte[] d, int pos) => Little
            ? (uint)(d[pos] | (d[pos + 1] << 8) | (d[pos + 2] << 16) | (d[pos + 3] << 24))
            : (uint)((d[pos] << 24) | (d[pos + 1] << 16) | (d[pos + 2] << 8) | d[pos + 3]);

        public void PutU16(byte[] d, int pos, ushort v)
        {
            if (Little)
            {
                d[pos] = (byte)v;
                d[pos + 1] = (byte)(v >> 8);
            }
            else
            {
                d[pos] = (byte)(v >> 8);
                d[pos + 1] = (byte)v;
            }
        }

        public void PutU32(byte[] d, int pos, uint v)
        {
            if (Little)
            {
                d[pos] = (byte)v;
                d[pos + 1] = (byte)(v >> 8);
                d[pos + 2] = (byte)(v >> 16);
                d[pos + 3] = (byte)(v >> 24);
            }
            else
            {
                d[pos] = (byte)(v >> 24);
                d[pos + 1] = (byte)(v >> 16);
                d[pos + 2] = (byte)(v >> 8);
                d[pos + 3] = (byte)v;
            }
        }

        /// <summary>Address of the entry with this tag, or -1.</summary>
        public int FindEntry(byte[] d, ushort tag)
        {
            // The scan returns the first entry with the tag, as an absolute index into d.
            var count = U16(d, Base + Ifd0);
            for (var i = 0; i < count; i++)
            {
                var entryPos = Base + Ifd0 + 2 + (i * 12);
                if (U16(d, entryPos) == tag)
                    return entryPos;
            }
            return -1;
        }
    }
}
