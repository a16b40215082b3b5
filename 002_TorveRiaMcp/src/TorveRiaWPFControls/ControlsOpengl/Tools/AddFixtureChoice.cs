using NorraNia.Fixtures;

namespace TorveRiaWPFControls.ControlsOpengl.Tools
{
    /// <summary>
    /// The library fixtures the mapping's 'Add fixture' and 'Add spline' buttons place. An RGB pixel
    /// until the user picks another one.
    /// </summary>
    public static class AddFixtureChoice
    {
        public static Fixture PointFixture { get; set; }

        public static Fixture SplineFixture { get; set; }

        public static Fixture CurrentFixture(bool spline) =>
            (spline ? SplineFixture : PointFixture) ?? Fixture.CreateRgbPixel();
    }
}
