/*
 * Project-level fixture library that can drop unused fixtures, update itself from the patch and
 * update one fixture.
 */
namespace TorveRia.Common.Interfaces
{
    public interface IProjectFixtureLibrary : IFixtureLibrary
    {
        public void RemoveUnusedFixtures();

        public void UpdateProjectLibraryFromPatch();

        public void UpdateFixture(IFixture fixture, bool updateBeamSettings);
    }
}
