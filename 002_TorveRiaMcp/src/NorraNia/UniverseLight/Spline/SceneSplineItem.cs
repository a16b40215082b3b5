using NorraNia.Patch;
using NorraNia.Splines;

namespace NorraNia.UniverseLight.Spline
{
    /// <summary>
    /// A spline of the 3D scene (an LED strip along points). Linked to its patch spline through
    /// <see cref="PatchPointObject"/>. A spline without points of its own (a cloner copy) has a null Spline.
    /// </summary>
    public class SceneSplineItem : SceneItem
    {
        private readonly SceneObjectType _type;

        public SceneSplineItem() : this(SceneObjectType.Spline)
        {
        }

        public SceneSplineItem(SceneObjectType type)
        {
            _type = type;
        }

        public override SceneObjectType SceneObjectType => _type;

        /// <summary>The points, in scene units, local to this item (its WorldModelMatrix places them).</summary>
        public NorraNia.Splines.Spline Spline { get; set; }

        public FixturePatchSpline PatchPointObject { get; set; }
    }

    /// <summary>A hand-drawn or imported spline that carries the pixel count it should get when patched.</summary>
    public class SceneSplineCustom : SceneSplineItem
    {
        /// <summary>Pixels the patch spline should get; null leaves the choice to the converter.</summary>
        public int? PreferredPixelCount { get; set; }
    }
}
