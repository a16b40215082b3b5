/*
 * Holds the mapping panel's view switches as plain auto-properties behind an interface. The
 * implementation only stores values: setting a property raises no change notification and
 * validates nothing. Drawing fixtures, effects, background, grid and splines starts on, and so
 * does the overlay; the guide layer opacity starts at 1, and every other switch starts off.
 */
namespace LightStreamWPFControls.Services
{
    /// <summary>The view switches of the mapping panel (what the field draws).</summary>
    public interface IMainWindowPropertiesService
    {
        bool MappingRenderFixtures { get; set; }
        bool MappingRenderEffects { get; set; }
        bool ShowEffectsOnFixturesOnly { get; set; }
        bool MappingRenderBackground { get; set; }
        double MappingGuideLayerOpacity { get; set; }
        bool ShowMappingGrid { get; set; }
        bool ShowMappingGridNumbers { get; set; }
        bool ShowFixturesNumber { get; set; }
        bool ShowFixturesUniverse { get; set; }
        bool ShowFixturesMultiaddress { get; set; }
        bool ShowSplines { get; set; }
        bool ShowSplineStart { get; set; }
        bool ShowFixtureProjections { get; set; }
        bool ShowScreensOnMapping { get; set; }
        bool MappingOverlayVisible { get; set; }
    }

    public sealed class MainWindowPropertiesService : IMainWindowPropertiesService
    {
        public bool MappingRenderFixtures { get; set; } = true;
        public bool MappingRenderEffects { get; set; } = true;
        public bool ShowEffectsOnFixturesOnly { get; set; }
        public bool MappingRenderBackground { get; set; } = true;
        /// <summary>
        /// The opacity is stored as given; no range is enforced here.
        /// </summary>
        public double MappingGuideLayerOpacity { get; set; } = 1;
        public bool ShowMappingGrid { get; set; } = true;
        public bool ShowMappingGridNumbers { get; set; }
        public bool ShowFixturesNumber { get; set; }
        public bool ShowFixturesUniverse { get; set; }
        public bool ShowFixturesMultiaddress { get; set; }
        public bool ShowSplines { get; set; } = true;
        public bool ShowSplineStart { get; set; }
        public bool ShowFixtureProjections { get; set; }
        public bool ShowScreensOnMapping { get; set; }
        public bool MappingOverlayVisible { get; set; } = true;
    }
}
