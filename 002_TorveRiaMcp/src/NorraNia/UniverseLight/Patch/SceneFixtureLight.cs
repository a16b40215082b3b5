using NorraNia.Fixtures;
using NorraNia.Patch;

namespace NorraNia.UniverseLight.Patch
{
    /// <summary>
    /// A fixture of the 3D scene. Linked to its patch element through <see cref="FixturePatch"/>; without
    /// one (and without a library fixture) it is a placeholder, as DIALux luminaires come in.
    /// </summary>
    public class SceneFixtureLight : SceneItem
    {
        public SceneFixtureLight()
        {
            BoundingBox = BoundingBox.Around(50);
        }

        public override SceneObjectType SceneObjectType => SceneObjectType.DmxFixture;

        /// <summary>The patch element this light shows; null when it is not on the mapping.</summary>
        public FixturePatch FixturePatch { get; set; }

        /// <summary>The library fixture type of an unpatched light (DIALux luminaire type, model light).</summary>
        public Fixture Fixture { get; set; }

        /// <summary>True while the light is neither patched nor of a library fixture type.</summary>
        public bool IsPlaceholder => FixturePatch is null && Fixture is null;

        public BeamSettings BeamSettings { get; private set; }

        /// <summary>Takes on the beam settings of the light's source (its patch element or library fixture).</summary>
        public void SetBeamSettings(BeamSettings settings)
        {
            BeamSettings = settings;
            OnPropertyChanged(nameof(BeamSettings));
        }
    }
}
