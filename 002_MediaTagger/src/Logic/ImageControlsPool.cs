/*
 * The pooled picture boxes of the thumbnail grid: each shows its image zoomed to fit, on black.
 */
using MediaTagger.Controls;

namespace MediaTagger.Logic
{
    internal class ImageControlsPool : ControlPool<PictureBoxExif>
    {
        public ImageControlsPool(int controlsCount, Size controlSize) : base(controlsCount, controlSize)
        {
        }

        protected override PictureBoxExif CreateControl() => new()
        {
            SizeMode = PictureBoxSizeMode.Zoom,
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            BackColor = Color.Black,
            Size = ControlSize,
            Name = "pictureBox",
        };
    }
}
