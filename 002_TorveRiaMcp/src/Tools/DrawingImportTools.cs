/*
 * Exposes four MCP tools for DXF, DWG and IFC drawings. Each is a thin wrapper that first calls a
 * TierGate check and then passes its arguments unchanged to the IDrawingImportActions service from
 * the Prism container. The layer listing is gated at the read tier, while the three imports are
 * gated at the infrastructure tier. No state is held here. Parameters that default to null are
 * passed on as null, so defaults such as the 'mapping' target or the 1000 scale are applied by the
 * action service, not in this class.
 */
using System.Threading.Tasks;
using TorveRia.Mcp.Actions;
using TorveRia.Mcp.Permissions;
using ModelContextProtocol.Server;
using Prism.Ioc;

namespace TorveRia.Mcp.Tools;

/// <summary>Reading and importing a .dxf drawing into the project.</summary>
[McpServerToolType]
public sealed class DrawingImportTools
{
    /// <summary>
    /// Expression-bodied, so the container is asked for the service on every access instead of
    /// caching one instance. This keeps the class stateless and always uses whatever the container
    /// currently registers.
    /// </summary>
    private static IDrawingImportActions Actions => ContainerLocator.Container.Resolve<IDrawingImportActions>();

    [McpServerTool(Name = "import_dxf_layers")]
    [System.ComponentModel.Description("Reads a DXF file and lists its layers with what each holds (lines, texts, points, colour, hidden in the drawing). Changes nothing. Call it before mapping_import_dxf or scene_import_dxf_underlay to choose layers: target 'mapping' counts what becomes fixtures and splines, target 'underlay' counts what would be drawn in the 3D scene (blocks, arcs and texts included).")]
    public async Task<object> DxfLayers(
        [System.ComponentModel.Description("Full path to the .dxf file on the TorveRia PC.")] string path,
        [System.ComponentModel.Description("'mapping' (default) or 'underlay'.")] string target = null)
    {
        // The gate runs before the service call so the permission check comes ahead of any reading
        // of the file.
        TierGate.Read();
        // ConfigureAwait(false) lets the method resume without returning to the captured
        // synchronization context. The object the service produces is returned as it is.
        return await Actions.ListDxfLayersAsync(path, target).ConfigureAwait(false);
    }

    [McpServerTool(Name = "mapping_import_dxf")]
    [System.ComponentModel.Description("Imports a DXF drawing INTO THE MAPPING, as File → Import → Dxf does, without its windows: circles and points become single fixtures, lines and polylines become fixture splines (segments meeting end to end are one spline; a circle on a curve point is a pixel of that curve). The whole drawing is fitted into the mapping field with one scale, Y flipped. One undo step. New elements are not patched to a port (patch_move_to_port). Reading a big file takes time.")]
    public async Task<object> ImportDxfToMapping(
        [System.ComponentModel.Description("Full path to the .dxf file on the TorveRia PC.")] string path,
        [System.ComponentModel.Description("Layer names to import (see import_dxf_layers); omit or [] for every layer.")] string[] layers = null,
        [System.ComponentModel.Description("'fast' (default, streaming reader for ASCII DXF) or 'full' (the complete netDxf reader — slower, for a drawing the fast reader shows incompletely).")] string reader = null,
        [System.ComponentModel.Description("Library fixture GUID for single fixtures; omit to use the one the 'Add fixture' button would place.")] string point_fixture_ref = null,
        [System.ComponentModel.Description("Library fixture GUID for splines; omit to use the one the 'Add spline' button would place.")] string spline_fixture_ref = null)
    {
        // Importing changes the project, so this uses the infrastructure tier rather than the read
        // tier used by DxfLayers.
        TierGate.Infrastructure();
        // A null layers value and an empty array are both forwarded as given. The rule that both
        // mean every layer lives in the action, as do the reader choice and the fallback fixture
        // refs.
        return await Actions.ImportDxfToMappingAsync(path, layers, reader, point_fixture_ref, spline_fixture_ref).ConfigureAwait(false);
    }

    [McpServerTool(Name = "scene_import_dxf_underlay")]
    [System.ComponentModel.Description("Imports a DXF drawing as a DRAWING UNDERLAY in the 3D scene (not fixtures): thin lines on the floor, one locked object per layer in the folder 'DXF — <file name>', texts as scene texts. Units come from the drawing ($INSUNITS, millimetres when absent); a drawing far from the origin is moved to it. ASCII DXF only. One undo step. To see it: scene_camera_set +verify_screenshot 'scene'.")]
    public async Task<object> ImportDxfUnderlay(
        [System.ComponentModel.Description("Full path to the .dxf file on the TorveRia PC.")] string path,
        [System.ComponentModel.Description("Layer names to import (see import_dxf_layers target 'underlay'); omit or [] for every layer.")] string[] layers = null)
    {
        TierGate.Infrastructure();
        // Only path and layers reach the service; the handling of units, the shift to the origin
        // and the layer locking described above all happen there.
        return await Actions.ImportDxfUnderlayAsync(path, layers).ConfigureAwait(false);
    }

    [McpServerTool(Name = "scene_import_dialux")]
    [System.ComponentModel.Description("Imports a DIALux evo export into the 3D scene: .dxf, .dwg or .ifc. Luminaires become scene fixtures (with their real housing geometry and names from the luminaire table), interior objects become meshes, all in a folder named after the file. One undo step. This is the only DWG import the program has — a plain (non-DIALux) drawing must be saved as DXF.")]
    public async Task<object> ImportDialux(
        [System.ComponentModel.Description("Full path to the DIALux .dxf / .dwg / .ifc file on the TorveRia PC.")] string path,
        [System.ComponentModel.Description("Scene units per metre; omit for the scene default (1000 — the scene is in millimetres).")] double? scale = null)
    {
        TierGate.Infrastructure();
        // A null scale is forwarded, leaving the 1000-units-per-metre default to the action
        // service.
        return await Actions.ImportDialuxAsync(path, scale).ConfigureAwait(false);
    }
}
