// Stand-in: the fixture mask (white marks of every patch element on black) is drawn on the render thread by the
// engine's renderer, which this build does not include. The options follow the project's saved mask settings;
// SavePng refuses with a stated reason.
using TorveRia.Common.Interfaces;

namespace TorveRiaWPFControls.ViewModel.Composition
{
    public enum FixtureMaskOutcome
    {
        Saved,
        NothingToDraw,
        RenderTimeout,
    }

    /// <summary>What the mask export draws: size, mark kinds and sizes, background.</summary>
    public sealed class FixtureMaskOptions
    {
        public int Width { get; set; } = 1920;
        public int Height { get; set; } = 1080;
        public bool Points { get; set; } = true;
        public bool Splines { get; set; } = true;
        public double PointSize { get; set; } = 1;
        public double SplineWidth { get; set; } = 1;
        public bool TransparentBackground { get; set; }

        /// <summary>The project's saved mask settings (defaults when the project has none).</summary>
        public static FixtureMaskOptions From(IFixturesMaskExportProperties? saved)
        {
            var o = new FixtureMaskOptions();
            if (saved == null) return o;
            o.Width = saved.MaskExportTextureWidth > 0 ? saved.MaskExportTextureWidth : o.Width;
            o.Height = saved.MaskExportTextureHeight > 0 ? saved.MaskExportTextureHeight : o.Height;
            o.Points = saved.MaskExportPoints;
            o.Splines = saved.MaskExportSpline;
            o.PointSize = saved.MaskExportPointSize > 0 ? saved.MaskExportPointSize : o.PointSize;
            o.SplineWidth = saved.MaskExportSplineWidth > 0 ? saved.MaskExportSplineWidth : o.SplineWidth;
            o.TransparentBackground = saved.MaskExportTransparentBackground;
            return o;
        }
    }

    public static class FixtureMaskRenderer
    {
        public static FixtureMaskOutcome SavePng(FixtureMaskOptions options, string file)
            => throw new NotSupportedException("the fixture mask is drawn by the engine's renderer, which this build does not include");
    }
}
