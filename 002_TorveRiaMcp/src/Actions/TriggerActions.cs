/*
 * Lists, creates, updates and deletes triggers, running each operation inside the dispatcher's
 * Invoke. Every change copies the runtime's current triggers into a list, edits that copy and
 * passes it to Commit. Commit saves the list, reloads the runtime from the saved configuration,
 * reconfigures the web control source when one resolves, and marks commands as changed.
 * BuildAction and ResolveTarget turn an action spec into an action object bound to a property or
 * scene. Describe turns triggers back into anonymous objects, using a map from property GUID to
 * the effect that owns it, built by walking every composition.
 */
using System.Globalization;
using static TorveRia.Common.GlobalCommands;
using TorveRia.Common.Interfaces;
using TorveRia.Common.PropertyValues;
using TorveRia.Mcp.Hosting;
using TorveRia.Mcp.Permissions;
using TorveRia.Mcp.Rules;
using TorveRia.Triggers;
using TorveRia.Triggers.Actions;
using TorveRia.Triggers.Conditions;
using TorveRia.Triggers.Config;
using NorraNia;
using NorraNia.Triggers.Actions;
using NorraNia.LightStream.MediaItems;
using LightStreamWPFControls.Services;
using Prism.Ioc;

namespace TorveRia.Mcp.Actions;

public sealed class TriggerActions : ITriggerActions {
	private readonly IMcpDispatcher _dispatcher;
	private readonly ITriggerRuntime _runtime;
	private readonly ITriggerConfigurationService _config;
	private readonly IPropertyValueSearchService _finder;
	private readonly ICurrentLsProjectService _projectSvc;

	public TriggerActions(
		IMcpDispatcher dispatcher,
		ITriggerRuntime runtime,
		ITriggerConfigurationService config,
		IPropertyValueSearchService finder,
		ICurrentLsProjectService projectSvc
	) {
		(_dispatcher, _runtime, _config, _finder, _projectSvc) = (dispatcher, runtime, config, finder, projectSvc);
	}

	/// <summary>
	/// Each described trigger carries its position in CurrentTriggers, and that position is the
	/// index Update and Delete expect.
	/// </summary>
	public object List() {
		return _dispatcher.Invoke(() => {
			var map = BuildPropertyMap();
			var current = _runtime.CurrentTriggers;
			// The property map is built once per call and shared by every Describe call.
			var sources = current.Select((t, i) => Describe(i, t, map)).ToList();
			return new {
				sources = TriggerRules.Sources,
				conditionKinds = TriggerRules.ConditionKinds,
				actionKinds = TriggerRules.ActionKinds,
				triggers = sources,
				count = current.Count,
			};
		});
	}

	public object Create(TriggerSpec spec) {
		return _dispatcher.Invoke(() => {
			// The null-conditional also rejects a null spec with this same message.
			if (spec?.Condition == null)
				throw new McpToolException("condition is required");
			if (spec.Action == null)
				throw new McpToolException("action is required");
			var c = spec.Condition;
			// The condition is built before the action because BuildAction may write
			// condition.Address for web sources.
			var condition = TriggerRules.BuildCondition(c.Source, c.Address, c.Kind, c.Value, c.Min, c.Max);
			var action = BuildAction(spec.Action, condition);
			var trigger = new Trigger(condition, action, spec.LogToFile ?? false, spec.Enabled ?? true);
			// The runtime's collection is never edited in place: a copy is changed and Commit
			// replaces the whole set.
			var list = _runtime.CurrentTriggers.ToList();
			list.Add(trigger);
			Commit(list);
			// The new trigger is appended, so with three existing triggers it is described at
			// index 3, from the local list rather than the reloaded runtime.
			return Describe(list.Count - 1, list[^1], BuildPropertyMap());
		});
	}


	public object Update(int index, TriggerSpec spec) {
		return _dispatcher.Invoke(() => {
			if (spec == null)
				throw new McpToolException("spec is required");
			var list = _runtime.CurrentTriggers.ToList();
			// On an empty list any index fails, and the message reads "0..-1".
			if (index < 0 || index >= list.Count)
				throw new McpToolException($"index {index} is out of range (0..{list.Count - 1})");
			var existing = list[index];

			// Omitted source, address and kind fall back to the existing condition, but value, min
			// and max are taken from the spec as given.
			var condition = existing.Condition;
			if (spec.Condition != null) {
				var ic = spec.Condition;
				condition = TriggerRules.BuildCondition(
					ic.Source ?? existing.Condition.SourceId,
					ic.Address ?? existing.Condition.Address,
					ic.Kind ?? TriggerRules.KindOf(existing.Condition),
					ic.Value, ic.Min, ic.Max
				);
			}
			// An omitted action keeps the existing action object, even when the condition was
			// rebuilt.
			var action = spec.Action != null ? BuildAction(spec.Action, condition) : existing.Action;

			// The record copy keeps every member not listed here.
			list[index] = existing with {
				Condition = condition,
				Action    = action,
				Enabled   = spec.Enabled   ?? existing.Enabled,
				LogToFile = spec.LogToFile ?? existing.LogToFile,
			};
			Commit(list);
			return Describe(index, list[index], BuildPropertyMap());
		});
	}

	public object Delete(int[] indexes) {
		return _dispatcher.Invoke(() => {
			var list = _runtime.CurrentTriggers.ToList();
			// Each RemoveAt shifts later entries down, so indexes are removed in exactly the order
			// DeleteOrder returns, against the shrinking list.
			var order = TriggerRules.DeleteOrder(indexes, list.Count);
			foreach (var i in order)
				list.RemoveAt(i);
			Commit(list);
			// The deleted count is the number of indexes DeleteOrder returned.
			return new { deleted = order.Count, count = list.Count };
		});
	}

	/// <summary>
	/// Owner of one leaf property: the effect's id, the leaf's param key, the owning media item's
	/// id and the effect's header.
	/// </summary>
	private sealed record PropertyOwner(string EffectId, string ParamKey, int CompositionId, string EffectName);

	private IAction BuildAction(TriggerActionSpec a, IAddressableCondition condition) {
		// A null kind becomes the empty string, matches no case and reaches the throw at the end.
		switch ((a.Kind ?? "").Trim().ToLowerInvariant()) {
			case "set_property":
			case "set_text": {
				var target = ResolveTarget(a);
				// A web control made without an address is addressed by its target property's id, as the web board sets it.
				if (condition.Address.Length == 0 && condition.SourceId.StartsWith("WEB", StringComparison.Ordinal))
					condition.Address = target.GUID.ToString();
				// A string-typed target always gets a text action, even when the kind is
				// set_property.
				if (a.Kind.Trim().ToLowerInvariant() == "set_text" || target is IPropertyValue<string>) {
					var text = PropertyTriggerFactory.CreateTextAction(condition.SourceId, target);
					// An empty template leaves the factory's default in place.
					if (!string.IsNullOrEmpty(a.Template))
						text.Template = a.Template;
					return text;
				}
				var built = PropertyTriggerFactory.CreateAction(condition.SourceId, condition.Address, target);
				// Spec fields are applied only when the factory returned this placeholder type;
				// any other action is returned as built.
				if (built is SetPropertyValueActionPlaceholder p) {
					if (a.OutputType != null)
						p.OutputType = TriggerRules.ParseOutputType(a.OutputType);
					// a constant is a fixed value - no condition address at all, so pin the mode instead of
					// making the caller also remember to set output_type. Explicit output_type still wins.
					if (a.Constant != null) {
						p.ConstantValue = a.Constant;
						if (a.OutputType == null)
							p.OutputType = SetPropertyOutputType.Constant;
					}
					// Each bound overwrites the placeholder only when supplied, so omitted bounds
					// keep the factory's values.
					if (a.InMin  != null)
						p.InMin  = a.InMin;
					if (a.InMax  != null)
						p.InMax  = a.InMax;
					if (a.OutMin != null)
						p.OutMin = a.OutMin;
					if (a.OutMax != null)
						p.OutMax = a.OutMax;
					// Any range bound switches the placeholder to range output, unless an explicit
					// output_type was given - never overrule one.
					if ((a.OutMin != null || a.OutMax != null || a.InMin != null || a.InMax != null)
						&& a.OutputType == null) {
						// This check runs after the constant block, so a spec with constant and
						// in_max=127 but no output_type ends up as MapRange, not Constant.
						p.OutputType = SetPropertyOutputType.MapRange;
					}

					if (a.Scale != null)
						p.Scale = a.Scale.Value;
					if (a.Invert != null)
						p.Invert = a.Invert.Value;

					// which discrete values trigger the on/off switch
					if (a.OnValue  != null)
						p.OnValue  = a.OnValue;
					if (a.OffValue != null)
						p.OffValue = a.OffValue;

					// pulse hold time
					if (a.PulseMs != null)
						p.PulseMs = a.PulseMs.Value;

					// slew - ease Value toward the target over N seconds instead of jumping there.
					if (a.SmoothingSeconds != null)
						p.SmoothingSeconds = a.SmoothingSeconds.Value;
				}
				return built;
			}

			case "play_scene":
			case "pause_scene":
			case "stop_scene": {
				// The checks run in order: scene_id first, then a loaded project, then the media
				// item, and the first failure throws.
				var sceneId = a.SceneId ?? throw new McpToolException("scene_id is required");
				var project = _projectSvc.CurrentProject ?? throw new McpToolException("No project loaded");
				var media = project.ProjectMediaLibrary.FindMediaItem(sceneId)
					?? throw new McpToolException($"Scene {sceneId} not found");
				// The action stores the invariant-culture text of the ID, and SceneIdOf later
				// resolves it back.
				var identifierText = media.ID.ToString(CultureInfo.InvariantCulture);
				// Only stop_scene can reach the default arm here.
				return a.Kind.Trim().ToLowerInvariant() switch {
					"play_scene"  => new PlayMediaItemAction(identifierText),
					"pause_scene" => new PauseMediaItemAction(identifierText),
					_             => new StopMediaItemAction(identifierText),
				};
			}

			case "group_transport":
				// Fires a verb (Play/Pause/Stop/Next/Previous) on everything the targeted playlist
				// group currently holds.
				return new GroupTransportAction(
					PlaybackActions.ParseGroupId(a.GroupId),
					TriggerRules.ParseVerb(a.Verb)
				);

			case "group_assign": {
				// Points a playlist group at a specific item; item_id is only needed when a kind is given.
				var kind = TriggerRules.ParseAssignKind(a.AssignKind);
				// A None kind needs no item_id, and the action then gets item id 0.
				if (kind != TorveRia.Common.Enums.GroupPlaybackKind.None && a.ItemId == null)
					throw new McpToolException("item_id is required for group_assign");
				return new GroupAssignAction(
					PlaybackActions.ParseGroupId(a.GroupId),
					kind,
					a.ItemId ?? 0
				);
			}

		}

		// Reached for any kind not matched above, including an empty one.
		throw new McpToolException("action.kind must be one of: " + string.Join(", ", TriggerRules.ActionKinds));
	}

	/// <summary>
	/// Only the first form present is used, in this order: effect_id with param_key, then
	/// global_control, then property_id.
	/// </summary>
	private IPropertyValueBase ResolveTarget(TriggerActionSpec a) {
		if (!string.IsNullOrWhiteSpace(a.EffectId) || !string.IsNullOrWhiteSpace(a.ParamKey)) {
			if (string.IsNullOrWhiteSpace(a.EffectId) || string.IsNullOrWhiteSpace(a.ParamKey))
				throw new McpToolException("effect_id and param_key go together");
			// ResolveLeafParamInternal lives on the concrete class, so a registration of another
			// ICompositionActions type throws here.
			var self = Prism.Ioc.ContainerLocator.Container.Resolve<ICompositionActions>() as CompositionActions
				?? throw new McpToolException("composition actions are not available");
			return self.ResolveLeafParamInternal(a.EffectId, a.ParamKey);
		}
		if (!string.IsNullOrWhiteSpace(a.GlobalControl)) {
			// The lookup uses the trimmed name, while the error message shows the name as given.
			return _finder.FindGlobalControl(a.GlobalControl.Trim())
				?? throw new McpToolException($"global control '{a.GlobalControl}' not found (try 'brightness')");
		}
		if (!string.IsNullOrWhiteSpace(a.PropertyId)) {
			if (!Guid.TryParse(a.PropertyId, out var guid))
				throw new McpToolException("property_id must be a GUID");
			return _finder.Find(guid) ?? throw new McpToolException($"property {a.PropertyId} not found");
		}
		throw new McpToolException("set_property needs effect_id + param_key, global_control or property_id");
	}

	private void Commit(List<Trigger> list) {
		_config.Save(list);
		// The runtime is reloaded from the configuration rather than given the list, so it holds
		// what Save actually stored.
		_runtime.ReplaceTriggers(_config.Load());
		try {
			var source = Prism.Ioc.ContainerLocator.Container.Resolve<IWebControlTriggerSource>();
			source.Configure(_runtime.CurrentTriggers, _finder);
		} catch (Exception) {
			// ignored - the web source may not be registered in every host
		}
		// Called last, after the runtime and web source hold the new set.
		CommandsManager.MarkChanged();
	}

	/// <summary>PropertyId -> who owns it (effect + param key) for every leaf in the composition tree.</summary>
	private Dictionary<Guid, PropertyOwner> BuildPropertyMap() {
		// With no project loaded, the map is empty, and every owner lookup in DescribeAction
		// yields null.
		var map = new Dictionary<Guid, PropertyOwner>();
		var project = _projectSvc.CurrentProject;
		if (project == null)
			return map;
		foreach (var item in project.ProjectMediaLibrary.MediaItemCompositions) {
			// Compositions of any other type are skipped.
			if (item.Composition is not Composition composition)
				continue;
			foreach (var root in composition.Elements) {
				foreach (var ti in Walk(root)) {
					if (ti.Effect == null)
						continue;
					// TryAdd keeps the first owner found when the same property GUID appears more
					// than once.
					foreach (var leaf in CompositionActions.CollectAllLeaves(ti.Effect))
						map.TryAdd(leaf.Item2.GUID, new PropertyOwner(
							ti.Effect.Id, leaf.Item1, item.ID, ti.Header ?? ""));
				}
			}
		}
		return map;
	}

	/// <summary>
	/// Depth-first, with a parent yielded before its descendants, and it recurses through elements
	/// that are not effect items too.
	/// </summary>
	private static IEnumerable<TimelineEffectItem> Walk(ICompositionElement el) {
		if (el is TimelineEffectItem tei)
			yield return tei;
		if (el.Children == null)
			yield break;
		foreach (var child in el.Children)
			foreach (var d in Walk(child))
				yield return d;
	}

	private object Describe(int index, Trigger t, Dictionary<Guid, PropertyOwner> map) {
		return new {
			index,
			enabled = t.Enabled,
			logToFile = t.LogToFile,
			condition = DescribeCondition(t.Condition),
			action = DescribeAction(t.Action, map),
		};
	}

	private static object DescribeCondition(IAddressableCondition c) {
		// value is null for every condition except EqualCondition.
		string? value = (c as EqualCondition)?.Value;
		// double.MinValue and double.MaxValue mark an open end, so Min=double.MinValue, Max=0.5 is
		// reported as min null, max 0.5.
		double? min = (c as RangeCondition) is { Min: > double.MinValue } r ? r.Min : null;
		double? max = (c as RangeCondition) is { Max: < double.MaxValue } r2 ? r2.Max : null;
		return new { source = c.SourceId, address = c.Address, kind = TriggerRules.KindOf(c), value, min, max };
	}

	private object DescribeAction(IAction action, Dictionary<Guid, PropertyOwner> map) {
		switch (action) {
			case SetPropertyValueActionPlaceholder p: {
				// A property with no owner in the map, such as a global control, reports null
				// effect fields while header still comes from the finder.
				map.TryGetValue(p.PropertyId, out var owner);
				var pv = _finder.Find(p.PropertyId);
				return new {
					kind        = "set_property",
					propertyId  = p.PropertyId.ToString(),
					header      = pv?.Header,
					effectId    = owner?.EffectId,
					paramKey    = owner?.ParamKey,
					compositionId = owner?.CompositionId,
					outputType  = TriggerRules.OutputTypeName(p.OutputType),
					constant    = p.ConstantValue,
					inMin       = p.InMin,
					inMax       = p.InMax,
					outMin      = p.OutMin,
					outMax      = p.OutMax,
					scale       = p.Scale,
					invert      = p.Invert,
					onValue     = p.OnValue,
					offValue    = p.OffValue,
					pulseMs     = p.PulseMs,
				};
			}
			case SetPropertyValueTextActionPlaceholder t: {
				map.TryGetValue(t.PropertyId, out var owner);
				return new {
					kind          = "set_text",
					propertyId    = t.PropertyId.ToString(),
					effectId      = owner?.EffectId,
					paramKey      = owner?.ParamKey,
					compositionId = owner?.CompositionId,
					template      = t.Template,
				};
			}
			case PlayMediaItemAction play:
				// sceneId is null when no project is loaded or the stored text matches no media
				// item.
				return new { kind = "play_scene", targetIdOrHeader = play.MediaIdOrHeader, sceneId = SceneIdOf(play.MediaIdOrHeader) };
			case PauseMediaItemAction pause:
				return new { kind = "pause_scene", targetIdOrHeader = pause.MediaIdOrHeader, sceneId = SceneIdOf(pause.MediaIdOrHeader) };
			case StopMediaItemAction stop:
				return new { kind = "stop_scene", targetIdOrHeader = stop.MediaIdOrHeader, sceneId = SceneIdOf(stop.MediaIdOrHeader) };
			case GroupTransportAction gt:
				// Format "N" writes the GUID as 32 hex digits without hyphens.
				return new { kind = "group_transport", groupId = gt.TargetId.ToString("N"), verb = TriggerRules.VerbName(gt.Verb) };
			case GroupAssignAction ga:
				return new { kind = "group_assign", groupId = ga.TargetId.ToString("N"), assignKind = TriggerRules.AssignKindName(ga.Kind), itemId = ga.ItemId };
			default:
				// Action types without a case here are reported with their serialized form.
				return new { kind = "other", serialized = action.Serialize() };
		}
	}

	/// <summary>
	/// Resolves stored scene text to a media item ID through the current project, returning null
	/// when either is missing.
	/// </summary>
	private int? SceneIdOf(string idOrHeader) =>
		_projectSvc.CurrentProject?.ProjectMediaLibrary.FindMediaItem(idOrHeader)?.ID;
}
