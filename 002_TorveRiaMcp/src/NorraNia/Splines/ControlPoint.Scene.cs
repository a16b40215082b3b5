namespace NorraNia.Splines
{
    /// <summary>In the 3D scene a control point is a scene object (a camera target, a spline handle).</summary>
    public partial class ControlPoint : SceneItem
    {
        public ControlPoint()
        {
        }

        public override SceneObjectType SceneObjectType => SceneObjectType.Spline;
    }
}
