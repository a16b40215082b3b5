/*
 * Declares scene lighting get, preset application and spec-based set.
 */
namespace TorveRia.Mcp.Actions;

public interface ILightingActions
{
    object Get();
    object ApplyPreset(string preset);
    object Set(SceneLightingSpec spec);
}
