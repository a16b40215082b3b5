using System.Threading.Tasks;

namespace TorveRia.Mcp.Actions;

public interface IDrawingImportActions
{
    // DXF: layers of the file. target = spline|point.
    Task<object> ListDxfLayersAsync(string path, string target);
    // Build mapping elements from a DXF.
    Task<object> ImportDxfToMappingAsync(string path, string[] layers, string reader, string pointFixtureRef, string splineFixtureRef);
    // Same DXF as a reference underlay.
    Task<object> ImportDxfUnderlayAsync(string path, string[] layers);
    /// <summary>
    /// scale is optional.
    /// </summary>
    Task<object> ImportDialuxAsync(string path, double? scale);
}
