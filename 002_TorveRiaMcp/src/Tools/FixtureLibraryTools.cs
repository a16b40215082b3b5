/*
 * Exposes the user fixture library as MCP tools for reading fixture types and manufacturers, and
 * for creating, editing, deleting and GDTF-importing them. Each method calls TierGate first, using
 * the read tier for lookups and the infrastructure tier for anything that writes, then returns the
 * IFixtureLibraryActions result unchanged. All calls are synchronous, including the GDTF import.
 * The fixture_ref strings that Get lists or Upsert returns are what Delete and later Upsert edits
 * take.
 */
using System.ComponentModel;
using TorveRia.Mcp.Actions;
using TorveRia.Mcp.Permissions;
using ModelContextProtocol.Server;
using Prism.Ioc;

namespace TorveRia.Mcp.Tools;

/// <summary>User fixture library: manufacturers, fixture types, channel maps.</summary>
[McpServerToolType]
public sealed class FixtureLibraryTools
{
    /// <summary>
    /// Resolved from the container on each access; the class keeps no state of its own.
    /// </summary>
    private static IFixtureLibraryActions Actions => ContainerLocator.Container.Resolve<IFixtureLibraryActions>();

    [McpServerTool(Name = "fixture_library_get")]
    [System.ComponentModel.Description("Full description of a fixture type: manufacturer, pixel grid, every DMX mode with its channels (index, type, pixel, min/max/default, named values), beam settings (meters, degrees), pan/tilt range, whether it has GDTF data, and how many patch elements of the open project use it. fixture_ref comes from mapping_get_fixture_library or mapping_list_fixtures.")]
    public object Get([System.ComponentModel.Description("fixture_ref (GUID) of the fixture type.")] string fixture_ref)
    {
        TierGate.Read();
        // fixture_ref is a GUID string passed on without parsing; checking that it is valid is
        // left to the action.
        return Actions.Get(fixture_ref);
    }

    [McpServerTool(Name = "fixture_library_upsert")]
    [System.ComponentModel.Description("Creates a fixture type in the USER library (fixture_ref omitted) or changes one (fixture_ref given) — the way to add a fixture you read off a datasheet. spec: {name, manufacturer (name; created when unknown), pixels:{x,y}, modes:[{id?, title?, channels:[{type, pixel?:{x,y}, title?, min?, max?, default?, fixed?, values?:[{title,min,max}]}]}], beam?:{type:'pixel'|'wallwasher'|'spotlight', angle?, length_m?, width_m?, source_radius_m?, flux_lm?, color_temperature_k?}, pan_tilt?:{pan_min,pan_max,tilt_min,tilt_max}}. Channels are listed in DMX order; one entry per DMX channel (a 10-pixel RGB bar = 30 entries with pixel {x:1..10,y:1}). Channel types: red, green, blue, white, white_warm, white_cool, lime, amber, ultraviolet, pan, pan_fine, tilt, tilt_fine, strobe, shutter, dimmer, gobo, gobo_rotation, color_wheel, cct, focus, zoom, iris, prism, control, reset, other, empty (+ a few more; unknown types become 'other' with a warning). When editing, only the given fields change; 'modes' replaces all modes. A public/LED fixture is copied into the user library instead (new fixture_ref). Saved immediately; patch elements of this type are updated; not undoable. Refused while the Fixture Library window is open.")]
    public object Upsert(
        [System.ComponentModel.Description("Fixture spec (see tool description).")] FixtureSpec spec,
        [System.ComponentModel.Description("fixture_ref to edit; omit to create.")] string fixture_ref = null)
    {
        TierGate.Infrastructure();
        // A null fixture_ref selects create, and a given one selects edit. The MCP layer binds the
        // spec argument to FixtureSpec before this method runs.
        return Actions.Upsert(spec, fixture_ref);
    }

    [McpServerTool(Name = "fixture_library_list_manufacturers")]
    [System.ComponentModel.Description("Lists manufacturers of all three libraries (user, public, led) with ids and fixture counts.")]
    public object ListManufacturers()
    {
        TierGate.Read();
        // Read tier. The list covers all three libraries, not only the user one.
        return Actions.ListManufacturers();
    }

    [McpServerTool(Name = "fixture_library_create_manufacturer")]
    [System.ComponentModel.Description("Creates a manufacturer in the user library (fixture_library_upsert does this itself when spec.manufacturer is unknown). Fails if the name exists in any library.")]
    public object CreateManufacturer([System.ComponentModel.Description("Manufacturer name.")] string name)
    {
        TierGate.Infrastructure();
        // Needed only when a manufacturer must exist before any of its fixtures, since Upsert
        // creates an unknown manufacturer by itself.
        return Actions.CreateManufacturer(name);
    }

    [McpServerTool(Name = "fixture_library_delete")]
    [System.ComponentModel.Description("Deletes a USER-library fixture type. Refused for public/LED fixtures and for a type that patch elements of the open project still use (change their type first). Not undoable.")]
    public object Delete([System.ComponentModel.Description("fixture_ref of a user-library fixture type.")] string fixture_ref)
    {
        TierGate.Infrastructure();
        // Whether to refuse public or LED types, or types still used by patch elements, is decided
        // in the action, not here.
        return Actions.Delete(fixture_ref);
    }

    [McpServerTool(Name = "fixture_library_import_gdtf")]
    [System.ComponentModel.Description("Imports a .gdtf file into the user library with all its DMX modes and 3D geometry — the same as the window's 'Import GDTF'. If a fixture with the same GDTF FixtureTypeID already exists, on_duplicate decides: 'replace' (default; same fixture_ref, project fixtures stay linked), 'keep_both' (new fixture named '… (2)'), 'skip'. Not undoable.")]
    public object ImportGdtf(
        [System.ComponentModel.Description("Absolute path of the .gdtf file on this PC.")] string path,
        [System.ComponentModel.Description("'replace' (default) | 'keep_both' | 'skip'.")] string on_duplicate = null)
    {
        TierGate.Infrastructure();
        // Synchronous although it reads a file. A null on_duplicate is forwarded, and the
        // description says it is then treated as 'replace'.
        return Actions.ImportGdtf(path, on_duplicate);
    }
}
