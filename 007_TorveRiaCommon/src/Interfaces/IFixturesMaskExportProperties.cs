/*
 * Settings for exporting fixture masks: whether points and splines are drawn, their size and
 * width, texture width and height, and a transparent background. They persist through ISaveLoad,
 * and Reset restores them.
 */
namespace TorveRia.Common.Interfaces
{
    public interface IFixturesMaskExportProperties : ISaveLoad
    {
        bool MaskExportPoints { get; set; }
        bool MaskExportSpline { get; set; }
        double MaskExportPointSize { get; set; }
        double MaskExportSplineWidth { get; set; }
        int MaskExportTextureWidth { get; set; }
        int MaskExportTextureHeight { get; set; }
        bool MaskExportTransparentBackground { get; set; }
        void Reset();
    }
}
