/*
 * Exposes checking tools to MCP clients: a check of the patch and devices, a screenshot of the 3D
 * view or the mapping field, and the Art-Net output status. Each method passes a Read-level
 * TierGate check and then calls the IVerifyActions service. Only the screenshot tool builds its
 * own result, pairing a text line with an inline PNG image.
 */
using System.ComponentModel;
using TorveRia.Mcp.Actions;
using TorveRia.Mcp.Permissions;
using Prism.Ioc;
using ModelContextProtocol.Server;
using ModelContextProtocol.Protocol;

namespace TorveRia.Mcp.Tools;

[McpServerToolType]
public sealed class VerifyTools
{
    /// <summary>
    /// Resolved from the Prism container on each access, as in UiTools.
    /// </summary>
    private static IVerifyActions Actions => ContainerLocator.Container.Resolve<IVerifyActions>();

    [McpServerTool(Name = "verify_mapping")]
    [Description("Checks the patch and devices and returns findings (severity error|warning|info, code, message, element_guids, device_ids): unlinked fixtures, fixtures outside the field, address overflow on ports, universe overlaps between converters, RS485 ports with fixtures, missing/slow network cards, license quota. 'ok' is true when there are no errors. Run it after building a mapping.")]
    public object VerifyMapping()
    {
        TierGate.Read();
        return Actions.VerifyMapping();
    }

    [McpServerTool(Name = "verify_screenshot")]
    [Description("Takes a screenshot of the 3D view ('scene') or of the mapping field ('mapping') and returns it inline as a PNG (downscaled to max_side, default 1280) plus the path of the full-size file. Requires a license; the view must be rendering (project open, TorveRia window not minimized). Use it to look at the result of your changes. The 3D shot is a clean frame: no grid, no spline curves, no selection. If an imported model is too dark to see on it, raise objects_intensity or lighten background_color with scene_environment_set.")]
    public async Task<CallToolResult> Screenshot(
        [Description("'scene' (3D view, default) or 'mapping'.")] string? view = null,
        [Description("Optional label used in the file name.")] string? label = null,
        [Description("Long side of the inline preview in pixels (128..4096, default 1280).")] int? max_side = null)
    {
        TierGate.Read();
        // Only a null view becomes "scene"; label and max_side stay null when omitted and are
        // handed to the action as they are. ConfigureAwait(false) lets the rest of the method
        // continue without returning to the captured context.
        var r = await Actions.ScreenshotAsync(view ?? "scene", label, max_side).ConfigureAwait(false);
        // Content is filled with a nested collection initializer, which adds the two blocks to the
        // existing list: first the text with the saved path and the preview size, then the PNG
        // bytes.
        return new CallToolResult
        {
            Content =
            {
                new TextContentBlock { Text = $"Screenshot saved to {r.Path} (preview {r.PreviewWidth}×{r.PreviewHeight})." },
                ImageContentBlock.FromBytes(r.PreviewPng, "image/png"),
            },
        };
    }

    [McpServerTool(Name = "verify_artnet_status")]
    [Description("Art-Net output status: engine state, send rate and overload flag, universes in the project vs the license quota, network card issues and per-card traffic. Use it to confirm DMX is actually going out.")]
    public object ArtNetStatus()
    {
        TierGate.Read();
        return Actions.ArtNetStatus();
    }
}
