/*
 * Declares operations on compositions, which are addressed by int id, and on the effects inside
 * them, which are addressed by string id: catalog lookup, parameters, timing, layers and mattes.
 */
namespace TorveRia.Mcp.Actions;

public interface ICompositionActions
{
    object Get(int compositionId);
    object Add(string name);
    object Delete(int[] ids);
    object EffectCatalog(string search, string category);
    object AddEffect(int compositionId, string effectKey);
    object RemoveEffect(string effectId);
    object GetEffectParams(string effectId);
    object SetEffectParam(string effectId, string paramKey, object value);
    object SetDuration(int compositionId, double seconds);
    object SetParamMode(string effectId, string paramKey, string mode);
    /// <summary>
    /// Keyframe time is given in seconds, the same unit SetDuration uses for a composition's
    /// length.
    /// </summary>
    object AddKeyframe(string effectId, string paramKey, double timeSec, object value);
    object Rename(int compositionId, string newName);
    object RenameEffect(string effectId, string newName);
    object SetLayer(string effectId, LayerSpec spec);
    object SetLayerGroups(string effectId, string[] groupIds, bool? enabled);
    object SetTrackMatte(string effectId, string sourceEffectId, string matteMode);
    object ReorderLayers(int compositionId, string[] effectIds);
    object Duplicate(string effectId, int count);
    /// <summary>
    /// Both time bounds are nullable, so either end of the range can be left unset.
    /// </summary>
    object RemoveKeyframes(string effectId, string paramKey, double? fromSec, double? toSec);
    // Param timeline as a function instead of static/keyframed values.
    object SetFunction(string effectId, string paramKey, FunctionSpec spec);
}
