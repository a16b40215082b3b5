/*
 * Carries the row-layout settings used when uploading pixels from a source buffer, as plain public
 * fields that the constructor sets.
 */
namespace TorveRia.Common.Enums.Graphics
{
    public struct PixelUploadParams
    {
        public int RowLength;    // pixels per row in source buffer (0 => tightly packed)
        public int Alignment;    // GL_UNPACK_ALIGNMENT (1, 2, 4, 8)
        public int SkipRows;     // GL_UNPACK_SKIP_ROWS
        public int SkipPixels;   // GL_UNPACK_SKIP_PIXELS

        /// <summary>
        /// Calling new PixelUploadParams() with no arguments bypasses this constructor and leaves
        /// Alignment at 0, not 4.
        /// </summary>
        public PixelUploadParams(int rowLength = 0, int alignment = 4, int skipRows = 0, int skipPixels = 0)
        {
            RowLength = rowLength;
            Alignment = alignment;
            SkipRows = skipRows;
            SkipPixels = skipPixels;
        }
    }
}
