using OpenTK.Mathematics;

namespace NorraNia
{
    /// <summary>
    /// The scene is kept in millimetres; tools and files outside it speak meters.
    /// </summary>
    public static class SceneUnits
    {
        public const double UnitsPerMeter = 1000d;

        public static double ToMeters(double units) => units / UnitsPerMeter;

        public static double ToUnits(double meters) => meters * UnitsPerMeter;

        public static Vector3d ToMeters(Vector3d units) => units / UnitsPerMeter;

        public static Vector3d ToUnits(Vector3d meters) => meters * UnitsPerMeter;
    }
}
