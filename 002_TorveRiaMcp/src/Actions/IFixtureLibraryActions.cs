/*
 * Declares fixture-library operations keyed by fixture reference, plus manufacturer listing and
 * creation and GDTF import.
 */
namespace TorveRia.Mcp.Actions;

public interface IFixtureLibraryActions
{
    object Get(string fixtureRef);
    object Upsert(FixtureSpec spec, string fixtureRef);
    object ListManufacturers();
    object CreateManufacturer(string name);
    object Delete(string fixtureRef);
    object ImportGdtf(string path, string onDuplicate);
}
