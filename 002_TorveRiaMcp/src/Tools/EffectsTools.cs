/*
 * Provides one MCP tool that reads the effect catalog. After a read-tier TierGate check, it asks
 * the ICompositionActions service from the Prism container for the catalog, filtered by the
 * optional search words and library category.
 */
using System.ComponentModel;
using TorveRia.Mcp.Actions;
using TorveRia.Mcp.Permissions;
using ModelContextProtocol.Server;
using Prism.Ioc;

namespace TorveRia.Mcp.Tools;

/// <summary>The effect catalog — what you may put into a layer.</summary>
[McpServerToolType]
public sealed class EffectsTools
{
    /// <summary>
    /// Resolved on each access, like the other tool classes, so no service instance is kept here.
    /// </summary>
    private static ICompositionActions Actions => ContainerLocator.Container.Resolve<ICompositionActions>();

    [McpServerTool(Name = "effects_list_categories")]
    [Description("Returns the effect catalog: the built-in effects grouped into source / two_d / move_head, and 'library' — the ISF effects of the Effects window (a hundred and more: fire, plasma, spirals, noise …) with their categories. The 'code' value is what you pass to composition_add_effect: a built-in name ('Color') or 'isf:<guid>' of a library effect. search keeps the effects whose name or category contains every word; category keeps the library effects of one category (and drops the built-in ones). library_categories lists the categories there are.")]
    public object ListCategories(
        [Description("Words to look for in names and categories (optional).")] string search = null,
        [Description("A library category from library_categories (optional).")] string category = null)
    {
        TierGate.Read();
        // Synchronous. Both filters are forwarded unchanged; the word matching and the dropping of
        // built-in effects when a category is given happen in the action.
        return Actions.EffectCatalog(search, category);
    }
}
