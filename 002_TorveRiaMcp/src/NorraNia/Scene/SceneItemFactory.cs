/*
 * Builds the scene objects that importers place: a fixture light tied to its library fixture, or a
 * plain mesh of a given kind, each named by the header passed in.
 */
using NorraNia.Fixtures;
using NorraNia.UniverseLight.Patch;

namespace NorraNia
{
    /// <summary>Makes the scene objects that importers place.</summary>
    public interface ISceneItemFactory
    {
        SceneFixtureLight CreateFixtureLight(string header, Fixture fixture);

        SceneItem CreateMesh(SceneObjectType type, string header);
    }

    public class SceneItemFactory : ISceneItemFactory
    {
        public SceneFixtureLight CreateFixtureLight(string header, Fixture fixture)
        {
            var light = new SceneFixtureLight { Header = header, Fixture = fixture };
            // A null fixture, or one without beam settings, leaves the light's beam as
            // constructed.
            if (fixture?.BeamSettings is { } beam) light.SetBeamSettings(beam);
            return light;
        }

        public SceneItem CreateMesh(SceneObjectType type, string header) => new SceneMeshItem(type) { Header = header };
    }
}
