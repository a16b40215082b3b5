using TorveRia.Common;
using TorveRia.Common.Interfaces;
using TorveRia.Common.PropertyValues;
using TorveRia.Mcp.Hosting;
using TorveRia.Mcp.Permissions;
using TorveRia.Mcp.Rules;
using NorraNia;
using NorraNia.Commands;
using NorraNia.Effects;
using NorraNia.Enums;
using NorraNia.Factories;
using NorraNia.Models;
using NorraNia.Property;
using NorraNia.LightStream.MediaItems;
using LightStreamWPFControls.Commands;
using LightStreamWPFControls.ViewModel;
using OpenTK.Mathematics;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Effect = NorraNia.Effects.Effect;

namespace TorveRia.Mcp.Actions
{
    public sealed partial class CompositionActions : ICompositionActions
    {
        private readonly IMcpDispatcher _dispatcher;
        private readonly ICurrentLsProjectService _projectSvc;
        private readonly IMediaItemFactory _mediaItemFactory;
        private readonly ITimelineItemFactory _timelineItemFactory;
        private readonly IEffectFactory _effectFactory;
        private readonly ICommandFactory _commandFactory;
        private readonly IMediaItemsService _mediaItemsService;

        // Hard cap on the library entries listed by the catalogue.
        private const int CatalogLimit = 500;

        public CompositionActions(
            IMcpDispatcher dispatcher,
            ICurrentLsProjectService projectSvc,
            IMediaItemFactory mediaItemFactory,
            ITimelineItemFactory timelineItemFactory,
            IEffectFactory effectFactory,
            ICommandFactory commandFactory,
            IMediaItemsService mediaItemsService)
        {
            _dispatcher = dispatcher;
            _projectSvc = projectSvc;
            _mediaItemFactory = mediaItemFactory;
            _timelineItemFactory = timelineItemFactory;
            _effectFactory = effectFactory;
            _commandFactory = commandFactory;
            _mediaItemsService = mediaItemsService;
        }

        public object Get(int compositionId)
        {
            return _dispatcher.Invoke(() =>
            {
                var comp = FindComposition(compositionId);
                if (comp is null)
                {
                    throw new McpToolException($"Composition {compositionId} not found");
                }

                // The list is materialised once, so Take and Count do not walk the tree twice.
                var effectItems = CollectEffectItems(comp.Composition).ToList();

                return new
                {
                    id = comp.ID,
                    name = comp.Header,
                    comments = comp.Comments ?? string.Empty,
                    effects = new
                    {
                        items = effectItems
                            .Take(100)
                            .Select(item => new
                            {
                                id = item.Effect?.Id ?? string.Empty,
                                name = item.Header ?? string.Empty,
                                type = item.Effect?.GetType().Name ?? string.Empty,
                                timeStartSec = item.TimeStart.TotalSeconds,
                                timeEndSec = item.TimeEnd.TotalSeconds,
                                locked = item.IsLocked,
                            })
                            .ToList(),
                        count = effectItems.Count,
                    },
                };
            });
        }

        public object Add(string? name)
        {
            return _dispatcher.Invoke(() =>
            {
                var project = ResolveProject();
                var lib = project.ProjectMediaLibrary;

                var ms = (MediaItemComposition)_mediaItemFactory.CreateMediaItemComposition();
                ms.Composition = ProjectMediaLibrary.GetDefaultComposition(
                    TorveRia.Common.Enums.ResampleMode.Automatic , ms.TimeManagerContainer.TimeState );

                var baseName = string.IsNullOrWhiteSpace(name) ? "Composition" : name;
                // The name is made unique among the existing compositions, so a taken name gets a
                // different header.
                ms.Header = HeaderHelper.GetUniqueName(lib.MediaItemCompositions, baseName);
                // The new id is one more than the current maximum, so ids stay unique but gaps
                // left by deleted compositions are never reused. An empty library starts at 1.
                ms.ID = lib.MediaItemCompositions.Any()
                    ? lib.MediaItemCompositions.Max(c => c.ID) + 1
                    : 1;

                var cmd = _commandFactory.CreateAddMediaItemCommand(ms, /*redraw*/ true);
                GlobalCommands.CommandsManager.Execute(cmd);

                return new { id = ms.ID, name = ms.Header };
            });
        }

        public object Delete(int[] ids)
        {
            return _dispatcher.Invoke(() =>
            {
                // A null array counts as empty, and repeated ids collapse in the set.
                var idSet = (ids ?? Array.Empty<int>()).ToHashSet();
                if (idSet.Count == 0)
                {
                    return new { deletedCount = 0, deletedIds = Array.Empty<int>() };
                }

                // Map ids → MediaItemViewModels (the canvas' native selection type).
                var targetVms = _mediaItemsService.Items
                    .Where(vm => vm.MediaItem is not null && idSet.Contains(vm.MediaItem.ID))
                    .ToList();

                if (targetVms.Count == 0)
                {
                    // Nothing to delete — return without dispatching a no-op command.
                    return new { deletedCount = 0, deletedIds = Array.Empty<int>() };
                }

                // Only ids that matched a view model are reported, so unknown ids are silently
                // dropped from the result.
                var deletedIds = targetVms.Select(vm => vm.MediaItem!.ID).ToArray();

                var cmd = _commandFactory.CreateDeleteMediaItemsCommand(targetVms);
                GlobalCommands.CommandsManager.Execute(cmd);

                return new { deletedCount = targetVms.Count, deletedIds };
            });
        }

        public object RemoveEffect(string effectId)
        {
            return _dispatcher.Invoke(() =>
            {
                if (string.IsNullOrWhiteSpace(effectId))
                {
                    throw new McpToolException("effectId is required", "effectId");
                }

                var match = FindEffectItem(effectId);
                if (match is null)
                {
                    throw new McpToolException($"Effect '{effectId}' not found in any composition");
                }
                var (item, composition) = match.Value;

                // Editor-active composition → reuse the app's DeleteElementsCommand so the in-UI Delete flow stays identical
                var activeMs = MainWindowViewModel.Instance?.SelectedComposition?.Composition;
                // The active composition is matched by reference, so only the composition open in
                // the editor takes the UI delete path.
                if (activeMs is not null && ReferenceEquals(activeMs, composition.Composition))
                {
                    GlobalCommands.CommandsManager.Execute(new DeleteElementsCommand(new[] { item }));
                }
                else
                {
                    // Inactive composition: delete via the parent container's Children/Elements collection
                    var collection = ParentCollectionOf(item, composition.Composition);
                    GlobalCommands.CommandsManager.Execute(new RemoveElementCommand(collection, item));
                }

                return new
                {
                    deletedEffectId = effectId,
                    parentCompositionId = composition.ID,
                };
            });
        }

        public object GetEffectParams(string effectId)
        {
            return _dispatcher.Invoke(() =>
            {
                if (string.IsNullOrWhiteSpace(effectId))
                {
                    throw new McpToolException("effectId is required", "effectId");
                }

                var match = FindEffectItem(effectId);
                if (match is null)
                {
                    throw new McpToolException($"Effect '{effectId}' not found");
                }
                var (item, _) = match.Value;

                var effect = item.Effect
                    ?? throw new McpToolException($"Effect '{effectId}' has no underlying Effect instance");

                return new
                {
                    effectId,
                    effectType = effect.GetType().Name,
                    parameters = DescribeParams(effect),
                };
            });
        }

        public object SetEffectParam(string effectId, string paramKey, object? value)
        {
            return _dispatcher.Invoke(() =>
            {
                if (string.IsNullOrWhiteSpace(effectId))
                {
                    throw new McpToolException("effectId is required", "effectId");
                }
                if (string.IsNullOrWhiteSpace(paramKey))
                {
                    throw new McpToolException("paramKey is required", "paramKey");
                }

                var match = FindEffectItem(effectId);
                if (match is null)
                {
                    throw new McpToolException($"Effect '{effectId}' not found");
                }
                var (item, _) = match.Value;

                var effect = item.Effect
                    ?? throw new McpToolException($"Effect '{effectId}' has no underlying Effect instance");

                // A gradient parameter is not a plain leaf value, so it is set through its own path first
                if (TrySetGradient(effect, effectId, paramKey, value, out var gradientResult))
                {
                    return gradientResult!;
                }

                var prop = FindLeaf(effect, paramKey);
                var converted = ConvertValueForProperty(prop, value);

                // Range validation for the synthetic Size parameter — value is in px
                ValidateForLeaf(prop, converted);

                // SetPropertyValueCommand works for ANY PropertyValue<T> (they share IPropertyValueBase)
                var cmd = new SetPropertyValueCommand(prop, converted);
                GlobalCommands.CommandsManager.Execute(cmd);

                return new
                {
                    effectId,
                    paramKey,
                    value = FormatValue(prop.Get()),
                };
            });
        }

        public object SetDuration(int compositionId, double seconds)
        {
            return _dispatcher.Invoke(() =>
            {
                // Zero and negative durations are rejected. TimeSpan.FromSeconds throws for values
                // too large to fit.
                if (seconds <= 0)
                {
                    throw new McpToolException("seconds must be positive", "seconds");
                }

                var comp = FindComposition(compositionId)
                    ?? throw new McpToolException($"Composition {compositionId} not found");

                if (comp.TimeWorld is null)
                {
                    throw new McpToolException($"Composition {compositionId} has no TimeWorld");
                }

                var ts = TimeSpan.FromSeconds(seconds);
                var cmd = new SetCompositionDurationCommand(comp.TimeWorld, ts);
                GlobalCommands.CommandsManager.Execute(cmd);

                return new
                {
                    compositionId,
                    durationSec = ts.TotalSeconds,
                };
            });
        }

        public object SetParamMode(string effectId, string paramKey, string mode)
        {
            return _dispatcher.Invoke(() =>
            {
                var prop = ResolveLeafParam(effectId, paramKey);

                // Parsing ignores case. Enum.TryParse also accepts numeric strings.
                if (!Enum.TryParse<PropertyValueMode>(mode, ignoreCase: true, out var modeEnum))
                {
                    throw new McpToolException($"Unknown mode '{mode}'. Use 'Normal', 'IsSpline', or 'IsFunction'.");
                }

                // When the mode already matches, no command is issued, which keeps the undo stack
                // free of no-ops.
                if (prop.Mode == modeEnum)
                {
                    return new { effectId, paramKey, mode = modeEnum.ToString(), changed = false };
                }

                var cmd = new SetPropertyValueModeCommand(prop, modeEnum);
                GlobalCommands.CommandsManager.Execute(cmd);

                return new { effectId, paramKey, mode = modeEnum.ToString(), changed = true };
            });
        }

        public object AddKeyframe(string effectId, string paramKey, double timeSec, object? value)
        {
            return _dispatcher.Invoke(() =>
            {
                if (timeSec < 0)
                {
                    throw new McpToolException("timeSec must be non-negative", "timeSec");
                }

                var prop = ResolveLeafParam(effectId, paramKey);

                if (!prop.AllowKeyFrames)
                {
                    throw new McpToolException(
                        $"Parameter '{paramKey}' on '{effectId}' does not accept keyframes (AllowKeyFrames=false).");
                }

                var tValueType = GetGenericTValue(prop)
                    ?? throw new McpToolException(
                        $"Could not determine value type of parameter '{paramKey}'.");

                if (prop.SplineBase is null)
                {
                    throw new McpToolException(
                        $"Parameter '{paramKey}' has no spline container — typed PropertyValue " +
                        $"subclasses initialise this in their constructor; if you see this error " +
                        $"the property is likely a non-animatable composite.");
                }

                var convertedValue = ConvertValueForProperty(prop, value);
                var ts = TimeSpan.FromSeconds(timeSec);
                // The keyframe takes the converted value, so a badly typed value fails before any
                // command runs.
                var keyFrame = KeyFrameHelpers.CreateForType(tValueType, prop.SplineBase, ts, convertedValue);

                // Color keyframes carry an HDR excess channel (W1/W2) that is taken from the property's colour at that time.
                if (keyFrame is KeyFrameVector4 kfVec && prop is ColorPropertyValue colorProp)
                {
                    // The HDR channels come from the colour at the keyframe time, so the new key
                    // keeps the existing excess.
                    var baseColor = colorProp.ColorAt(ts);
                    kfVec.W1 = baseColor.W1;
                    kfVec.W2 = baseColor.W2;
                }

                var addCmd = new AddKeyFrameCommand(keyFrame, prop);

                // The app's own "add keyframe" gesture switches the property to animated before inserting the key.
                // Without this the keyframe is created in the spline but the value is not driven by it (mode stays Normal).
                if (prop.Mode != PropertyValueMode.IsSpline)
                {
                    var modeCmd = new SetPropertyValueModeCommand(prop, PropertyValueMode.IsSpline);
                    var batch = new CompositeUndoCommand(
                        "add keyframe + enable animation",
                        new GlobalUndoRelayCommand[] { modeCmd, addCmd });
                    GlobalCommands.CommandsManager.Execute(batch);
                }
                else
                {
                    GlobalCommands.CommandsManager.Execute(addCmd);
                }

                return new
                {
                    effectId,
                    paramKey,
                    timeSec,
                    value = FormatValue(convertedValue),
                    animated = prop.Mode == PropertyValueMode.IsSpline,
                };
            });
        }

        public object Rename(int compositionId, string newName)
        {
            return _dispatcher.Invoke(() =>
            {
                if (string.IsNullOrWhiteSpace(newName))
                {
                    throw new McpToolException("newName is required", "newName");
                }

                var comp = FindComposition(compositionId)
                    ?? throw new McpToolException($"Composition {compositionId} not found");

                var cmd = new SetNameCommand(comp, newName);
                GlobalCommands.CommandsManager.Execute(cmd);

                return new { id = comp.ID, name = comp.Header };
            });
        }

        public object RenameEffect(string effectId, string newName)
        {
            return _dispatcher.Invoke(() =>
            {
                if (string.IsNullOrWhiteSpace(newName))
                {
                    throw new McpToolException("newName is required", "newName");
                }

                var match = FindEffectItem(effectId);
                if (match is null)
                {
                    throw new McpToolException($"Effect '{effectId}' not found");
                }

                var cmd = new SetNameCommand(match.Value.item, newName);
                GlobalCommands.CommandsManager.Execute(cmd);

                return new { effectId, name = match.Value.item.Header };
            });
        }

        // ---------- Helpers ----------

        private ILSProject ResolveProject()
        {
            return _projectSvc.CurrentProject
                ?? throw new McpToolException("No project loaded");
        }

        private IMediaItemComposition? FindComposition(int id)
        {
            var project = _projectSvc.CurrentProject;
            if (project is null)
            {
                return null;
            }
            return project.ProjectMediaLibrary.MediaItemCompositions
                .FirstOrDefault(c => c.ID == id);
        }


        /// <summary>
        /// Depth-first walk over composition.Elements and every nested Children collection, returning TimelineEffectItems in visit order.
        /// </summary>
        internal static IEnumerable<TimelineEffectItem> CollectEffectItems(IComposition composition)
        {
            // A composition that is not the concrete Composition class yields no layers instead of
            // throwing.
            if (composition is not Composition ms)
            {
                yield break;
            }
            foreach (var element in WalkElements(ms.Elements))
            {
                if (element is TimelineEffectItem item)
                {
                    yield return item;
                }
            }
        }

        private static IEnumerable<ICompositionElement> WalkElements(IEnumerable<ICompositionElement> elements)
        {
            foreach (var el in elements)
            {
                yield return el;
                // Children are visited right after their parent, so folder contents keep their
                // on-screen order.
                if (el.Children is not null && el.Children.Count > 0)
                {
                    foreach (var child in WalkElements(el.Children))
                    {
                        yield return child;
                    }
                }
            }
        }

        /// <summary>
        /// Looks for an element carrying an effect with the given LOGICAL id across every composition's element tree, 
        /// returning the owning item + composition.
        /// </summary>
        private (TimelineEffectItem item, IMediaItemComposition composition)? FindEffectItem(string effectId)
        {
            var project = _projectSvc.CurrentProject;
            if (project is null) return null;

            // The first match in library order wins, so an effect id repeated across compositions
            // resolves to the earliest one.
            foreach (var comp in project.ProjectMediaLibrary.MediaItemCompositions)
            {
                foreach (var item in CollectEffectItems(comp.Composition))
                {
                    if (item.Effect is not null && item.Effect.Id == effectId)
                    {
                        return (item, comp);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the IList that contains <paramref name="element"/> — either its direct parent container's Children collection 
        /// or, for a top-level layer, its composition's Elements collection.
        /// </summary>
        private static System.Collections.IList ParentCollectionOf(ICompositionElement element, IComposition composition)
        {
            // The parent must actually contain the element. Otherwise it falls back to the
            // composition's top-level Elements.
            if (element.Parent is { Children: not null } parent && parent.Children.Contains(element))
            {
                return parent.Children;
            }

            if (composition is Composition ms)
            {
                return ms.Elements;
            }

            throw new McpToolException("parent collection of the layer not found");
        }

        /// <summary>
        /// Recursively flattens an <see cref="IPropertyEntry"/> tree into its leaf parameters. Each <see cref="PropertyValue{T}"/>
        /// exposes the scalar value AND its keyframes/modes/functions.
        /// </summary>
        internal static IEnumerable<IPropertyValueBase> CollectPropertyValues(PropertyManager manager)
        {
            foreach (var entry in manager.Items)
            {
                foreach (var leaf in WalkPropertyEntry(entry))
                {
                    yield return leaf;
                }
            }
        }

        private static IEnumerable<IPropertyValueBase> WalkPropertyEntry(IPropertyEntry entry)
        {
            // An entry can be both a leaf and an element with children, and then the node is
            // yielded before its descendants.
            if (entry is IPropertyValueBase leaf)
            {
                yield return leaf;
            }

            if (entry is ICompositionElement element && element.Children is not null)
            {
                foreach (var child in element.Children)
                {
                    if (child is IPropertyEntry childEntry)
                    {
                        foreach (var cLeaf in WalkPropertyEntry(childEntry))
                        {
                            yield return cLeaf;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks the runtime type hierarchy until it finds PropertyValue&lt;T&gt; and returns T's type name as a string.
        /// </summary>
        private static string GetValueTypeName(IPropertyValueBase prop)
        {
            for (var t = prop.GetType(); t is not null; t = t.BaseType)
            {
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(PropertyValue<>))
                {
                    return t.GetGenericArguments()[0].Name;
                }
            }
            // Without a PropertyValue<T> base, the runtime type name is reported instead.
            return prop.GetType().Name;
        }

        /// <summary>
        /// Shapes current parameter values for JSON output. Vectors and sizes become number arrays.
        /// </summary>
        private static object? FormatValue(object? raw)
        {
            return raw switch
            {
                null => null,
                string s => s,
                bool b => b,
                double d => d,
                float f => (double)f,
                int i => i,
                long l => l,
                Vector2d v2 => new[] { v2.X, v2.Y },
                OpenTK.Mathematics.Vector3d v3 => new[] { v3.X, v3.Y, v3.Z },
                System.Drawing.Size size => new[] { size.Width, size.Height },
                _ => Convert.ToString(raw, CultureInfo.InvariantCulture) ?? string.Empty,
            };
        }

        /// <summary>
        /// Converts a JSON-roundtripped value into the strongly-typed form the underlying <c>PropertyValue&lt;T&gt;</c> stores.
        /// </summary>
        private static object? ConvertValueForProperty(IPropertyValueBase prop, object? value)
        {
            var tType = GetGenericTValue(prop);
            if (tType is null)
            {
                // A property with no PropertyValue<T> base takes the value unchanged.
                return value;
            }

            if (value is null)
            {
                throw new ArgumentNullException(nameof(value), $"Parameter expects a {tType.Name}, got null.");
            }

            // The type must match exactly. A boxed int passed for a long still goes through
            // conversion.
            if (value.GetType() == tType)
            {
                return value;
            }

            try
            {
                if (tType == typeof(double)) return ToDouble(value);
                if (tType == typeof(int)) return ToInt(value);
                if (tType == typeof(bool)) return ToBool(value);
                if (tType == typeof(string)) return ToString(value);
                if (tType == typeof(float)) return (float)ToDouble(value);

                if (tType == typeof(Vector2d))
                {
                    var arr = ToDoubleArray(value, expected: 2);
                    return new Vector2d(arr[0], arr[1]);
                }
                if (tType == typeof(OpenTK.Mathematics.Vector3d))
                {
                    var arr = ToDoubleArray(value, expected: 3);
                    return new OpenTK.Mathematics.Vector3d(arr[0], arr[1], arr[2]);
                }
                if (tType == typeof(Vector4))
                {
                    // String hex colour short-circuit — handled before the
                    // generic ToDoubleArray path which only understands
                    // arrays and scalars.
                    if (value is string hexStr && hexStr.StartsWith('#'))
                    {
                        return HexToVector4(hexStr);
                    }
                    if (value is System.Text.Json.JsonElement je
                        && je.ValueKind == System.Text.Json.JsonValueKind.String)
                    {
                        var s = je.GetString();
                        if (s is not null && s.StartsWith('#'))
                        {
                            return HexToVector4(s);
                        }
                    }

                    var arr = ToDoubleArray(value, expected: -1);
                    // RGBA is accepted in linear 0..1 so AI clients can pass back the same value
                    // they got from composition_get_effect_params without conversion.
                    return arr.Length switch
                    {
                        3 => new Vector4((float)arr[0], (float)arr[1], (float)arr[2], 1f),
                        4 => new Vector4((float)arr[0], (float)arr[1], (float)arr[2], (float)arr[3]),
                        _ => throw new McpToolException(
                            "Vector4/Color value must be a #hex string, [r,g,b], or [r,g,b,a]"),
                    };
                }
                if (tType == typeof(Size))
                {
                    var arr = ToDoubleArray(value, expected: 2);
                    // The double components are truncated toward zero by the int cast. Example:
                    // 12.9 becomes 12.
                    return new Size((int)arr[0], (int)arr[1]);
                }
            }
            catch (Exception ex) when (ex is not ArgumentException
                                          and not ModelContextProtocol.McpException
                                          and not NotSupportedException)
            {
                throw new McpToolException(
                    $"Cannot convert value to {tType.Name}: {ex.Message} (value)", ex);
            }

            throw new NotSupportedException(
                $"Setting parameters of type '{tType.Name}' is not yet supported by MCP. " +
                $"Supported leaf types: bool, int, double, float, string, Vector2d, Vector3d, Vector4 (color), Size.");
        }


        private static double ToDouble(object v) => v switch
        {
            double d => d,
            float f => f,
            int i => i,
            long l => l,
            string s => double.Parse(s, CultureInfo.InvariantCulture),
            System.Text.Json.JsonElement je => je.ValueKind switch
            {
                System.Text.Json.JsonValueKind.Number => je.GetDouble(),
                System.Text.Json.JsonValueKind.String => double.Parse(je.GetString()!, CultureInfo.InvariantCulture),
                _ => throw new McpToolException($"JsonElement of kind {je.ValueKind} not coercible to double"),
            },
            _ => Convert.ToDouble(v, CultureInfo.InvariantCulture),
        };

        private static int ToInt(object v) => v switch
        {
            int i => i,
            long l => checked((int)l),
            double d => checked((int)d),
            string s => int.Parse(s, CultureInfo.InvariantCulture),
            System.Text.Json.JsonElement je => je.ValueKind switch
            {
                System.Text.Json.JsonValueKind.Number => je.GetInt32(),
                System.Text.Json.JsonValueKind.String => int.Parse(je.GetString()!, CultureInfo.InvariantCulture),
                _ => throw new McpToolException($"JsonElement of kind {je.ValueKind} not coercible to int"),
            },
            _ => Convert.ToInt32(v, CultureInfo.InvariantCulture),
        };

        private static bool ToBool(object v) => v switch
        {
            bool b => b,
            string s => bool.Parse(s),
            System.Text.Json.JsonElement je => je.ValueKind switch
            {
                System.Text.Json.JsonValueKind.True => true,
                System.Text.Json.JsonValueKind.False => false,
                System.Text.Json.JsonValueKind.String => bool.Parse(je.GetString()!),
                _ => throw new McpToolException($"JsonElement of kind {je.ValueKind} not coercible to bool"),
            },
            _ => Convert.ToBoolean(v, CultureInfo.InvariantCulture),
        };

        private static string ToString(object v) => v switch
        {
            string s => s,
            System.Text.Json.JsonElement je => je.ValueKind switch
            {
                System.Text.Json.JsonValueKind.String => je.GetString() ?? string.Empty,
                System.Text.Json.JsonValueKind.Number => je.GetRawText(),
                System.Text.Json.JsonValueKind.True => "true",
                System.Text.Json.JsonValueKind.False => "false",
                _ => je.GetRawText(),
            },
            _ => Convert.ToString(v, CultureInfo.InvariantCulture) ?? string.Empty,
        };

        private static double[] ToDoubleArray(object v, int expected)
        {
            double[] arr = v switch
            {
                System.Text.Json.JsonElement je when je.ValueKind == System.Text.Json.JsonValueKind.Array
                    => je.EnumerateArray().Select(e => e.GetDouble()).ToArray(),
                IEnumerable<double> ds => ds.ToArray(),
                System.Collections.IEnumerable en => en.Cast<object>().Select(ToDouble).ToArray(),
                _ => throw new McpToolException(
                    $"Expected an array, got {v?.GetType().Name ?? "null"}"),
            };

            // Passing expected -1 skips the length check, so the caller can decide by length.
            if (expected > 0 && arr.Length != expected)
            {
                throw new McpToolException(
                    $"Expected {expected}-element array, got {arr.Length}");
            }
            return arr;
        }

        private static Vector4 HexToVector4(string hex)
        {
            var s = hex.TrimStart('#');
            // Each pair of hex digits becomes 0..1. Example: "FF" gives 1 and "80" gives about
            // 0.502.
            float Comp(int offset) => Convert.ToInt32(s.Substring(offset, 2), 16) / 255f;
            return s.Length switch
            {
                6 => new Vector4(Comp(0), Comp(2), Comp(4), 1f),
                8 => new Vector4(Comp(0), Comp(2), Comp(4), Comp(6)),
                _ => throw new McpToolException(
                    $"Hex color must be #RRGGBB or #RRGGBBAA, got '{hex}'"),
            };
        }

        internal IPropertyValueBase ResolveLeafParamInternal(string effectId, string paramKey)
            => ResolveLeafParam(effectId, paramKey);

        private IPropertyValueBase ResolveLeafParam(string effectId, string paramKey)
        {
            if (string.IsNullOrWhiteSpace(effectId))
            {
                throw new McpToolException("effectId is required", "effectId");
            }
            if (string.IsNullOrWhiteSpace(paramKey))
            {
                throw new McpToolException("paramKey is required", "paramKey");
            }

            var match = FindEffectItem(effectId)
                ?? throw new McpToolException($"Effect '{effectId}' not found");
            var effect = match.item.Effect
                ?? throw new McpToolException($"Effect '{effectId}' has no underlying Effect instance");

            // Every keyframe, mode and function tool goes through here, so size leaves are refused
            // in one place.
            return RequireAnimatable(FindLeaf(effect, paramKey), paramKey);
        }

        /// <summary>
        /// Walks the PropertyValue class hierarchy to find the closed T carried by the runtime type, e.g. PropertyValue&lt;double&gt; → typeof(double),
        /// Vector4PropertyValue (subclass of PropertyValue&lt;Vector4&gt;) → typeof(Vector4).
        /// </summary>
        private static Type? GetGenericTValue(IPropertyValueBase prop)
        {
            for (var t = prop.GetType(); t is not null; t = t.BaseType)
            {
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(PropertyValue<>))
                {
                    return t.GetGenericArguments()[0];
                }
            }
            return null;
        }

        public object SetLayer( string effectId , LayerSpec spec )
        {
            return _dispatcher.Invoke( () =>
            {
                if ( spec == null )
                {
                    throw new McpToolException( "spec is required" );
                }
                // Resolve the layer and its parent composition on the dispatcher
                var match = FindEffectItem( effectId ) ?? throw new McpToolException( $"Effect '{effectId}' not found" );
                var item = match.item;
                var comp = match.composition;

                // Validate & convert every field BEFORE touching state — mirrors SetEffectParam so a bad argument leaves the layer untouched.
                var range = spec.TimeStartSec is null && spec.TimeEndSec is null
                    ? ( (TimeSpan start, TimeSpan end)? ) null
                    : LayerRules.ResolveTimeRange( spec.TimeStartSec , spec.TimeEndSec
                        , item.TimeStart , item.TimeEnd );

                // Convert the string blend mode and clamp the 0..100 percent.
                BlendModes? blend = spec.BlendMode is null ? null : LayerRules.ParseBlendMode( spec.BlendMode );
                double? percent = spec.OpacityPercent is null ? null : LayerRules.ClampPercent( spec.OpacityPercent.Value );

                // Normalize a requested tint to the "RRGGBB" form before validating.
                var color = spec.Color != null ? GroupActions.NormalizeColor( spec.Color ) : null;

                DoublePropertyValue? opacityProp = null;
                if ( percent != null )
                {
                    var effect2D = item.Effect as Effect2D;
                    if ( effect2D?.Opacity == null )
                    {
                        throw new McpToolException( "this layer has no opacity parameter" );
                    }
                    opacityProp = effect2D.Opacity;
                }

                var commands = GlobalCommands.CommandsManager;
                // All the changes below go into one batch, so they undo as one step. Any exception
                // cancels the batch and is then rethrown.
                commands.BeginBatch( "mcp: set layer" );
                try
                {
                    // Only dispatch a command when the setting actually differs — keeps the undo stack free of no-ops.
                    if ( !string.IsNullOrWhiteSpace( spec.Name ) && spec.Name != item.Header )
                    {
                        commands.Execute( new SetNameCommand( item , spec.Name) );
                    }

                    if ( spec.Enabled is bool enable && enable != item.Enable)
                    {
                        // The lambda sets the live item itself. ValueChangeCommand keeps the old
                        // and new values for undo and redo.
                        commands.Execute( new ValueChangeCommand( v => item.Enable = (bool)v
                            , item.Enable , enable , "mcp: layer enable" ) );
                    }

                    if ( spec.Locked is bool lockedVal && lockedVal != item.IsLocked )
                    {
                        commands.Execute( new ValueChangeCommand( v => item.IsLocked = (bool)v
                            , item.IsLocked , lockedVal , "mcp: layer lock" ) );
                    }

                    // Start and end are captured and restored together as one tuple, so undo can
                    // never leave a half-applied range.
                    if ( range is {} resolvedRange && (resolvedRange.start != item.TimeStart || resolvedRange.end != item.TimeEnd) )
                    {
                        var oldRange = ( item.TimeStart , item.TimeEnd );
                        commands.Execute( new ValueChangeCommand( v =>
                        {
                            var ( start , end ) = ((TimeSpan, TimeSpan)) v;
                            item.TimeStart = start; item.TimeEnd = end;
                        } , oldRange , resolvedRange , "mcp: layer time" ) );
                    }

                    // Opacity is written whenever a percent is given, even if it equals the
                    // current value. The percent is mapped onto the property's own min..max range.
                    if ( opacityProp != null )
                    {
                        commands.Execute( new SetPropertyValueCommand( opacityProp , ToRange( opacityProp , percent!.Value ) ) );
                    }

                    if ( blend is {} resolvedBlend && resolvedBlend != item.BlendMode )
                    {
                        commands.Execute( new SetBlendModeForSelectedEffectsCommand( new[] { item } , resolvedBlend ) );
                    }

                    if ( color != null && !string.Equals( color , item.Color , StringComparison.OrdinalIgnoreCase ) )
                    {
                        commands.Execute( new ValueChangeCommand( v => item.Color = (string)v , item.Color , color , "mcp: layer color" ) );
                    }

                    commands.EndBatch();
                }
                catch
                {
                    commands.CancelBatch();
                    throw;
                }

                // Return the fresh state through the same shape composition_add_effect uses (single source of truth).
                return DescribeLayer( item , comp );
            } );
        }

        public object SetLayerGroups( string effectId, string[] groupIds, bool? enabled )
        {
            return _dispatcher.Invoke( () =>
            {
                var match = FindEffectItem( effectId ) ?? throw new McpToolException( $"Effect '{effectId}' not found" );
                var item = match.item;
                var comp = match.composition;

                // Mask groups are a TimelineEffectItem setting that only 2D effects configure; null means "this isn't a 2D/grouped layer".
                var selection = item.MaskGroups
                    ?? throw new McpToolException( "this layer has no fixture-group masks (not a 2D effect)" );

                var project = ResolveProject();
                HashSet<GroupFixture>? wanted = null;
                // A null groupIds leaves the membership as it is. An empty array deselects every
                // group.
                if ( groupIds != null )
                {
                    wanted = new HashSet<GroupFixture>();
                    foreach ( var gid in groupIds )
                    {
                        // An unknown group id throws here, before the batch starts, so nothing
                        // changes.
                        wanted.Add( GroupActions.RequireGroup( project , gid ) );
                    }
                }

                var commands = GlobalCommands.CommandsManager;
                commands.BeginBatch( "mcp: layer groups" );
                try
                {
                    // Flip membership on the live options; ValueChangeCommand captures each old/new value so the undo
                    // restores the exact prior selection even if this partially applies.
                    if ( wanted != null )
                    {
                        // The options are copied with ToList before the loop, so changing
                        // IsSelected cannot disturb the enumeration.
                        foreach ( var option in selection.Options.ToList() )
                        {
                            var want = wanted.Contains( option.Group );
                            if ( option.IsSelected != want )
                            {
                                // Each command captures its own option, so undo and redo act on
                                // the group that was changed.
                                var captured = option;
                                commands.Execute( new ValueChangeCommand(
                                    v => captured.IsSelected = (bool)v , captured.IsSelected , want
                                    , "mcp: layer group mask" ) );
                            }
                        }
                    }

                    // The engine only applies group masks when IsEnable is on: when the caller named specific groups but
                    // left enabled unset, enable the master switch too so the selection actually takes effect.
                    var wantEnable = enabled ?? (wanted != null && wanted.Count > 0 ? true : null );
                    if ( wantEnable is bool on && selection.IsEnable != on )
                    {
                        commands.Execute( new ValueChangeCommand(
                            v => selection.IsEnable = (bool)v , selection.IsEnable , on
                            , "mcp: layer group masks enable" ) );
                    }

                    commands.EndBatch();
                }
                catch
                {
                    commands.CancelBatch();
                    throw;
                }

                // Echo the now-effective subset as stable { id, name } entries alongside the enable flag.
                return new
                {
                    id = effectId,
                    parentCompositionId = comp.ID,
                    enabled = selection.IsEnable,
                    groups = selection.Options
                        .Where( o => o.IsSelected )
                        .Select( o => new { id = o.Group.Id.ToString( "N" ), name = o.Header } )
                        .ToList(),
                    totalGroups = selection.TotalCount,
                };
            } );
        }

        public object SetTrackMatte( string effectId , string? sourceEffectId , string? matteMode )
        {
            return _dispatcher.Invoke( () =>
            {
                var match = FindEffectItem( effectId ) ?? throw new McpToolException( $"Effect '{effectId}' not found" );
                var item = match.item;
                var comp = match.composition;

                // Track mattes are a 2D-only feature.
                if ( item.Effect is not Effect2D)
                {
                    throw new McpToolException( "track matte is a 2D-layer feature" );
                }

                // Resolve optional source by id in the SAME composition only — a matte cannot reference a layer on another timeline.
                Effect2D? source = null;
                if ( !string.IsNullOrWhiteSpace(sourceEffectId))
                {
                    // A mistyped matte source fails the action rather than being silently skipped.
                    if ( sourceEffectId == effectId )
                    {
                        throw new McpToolException( "a layer cannot be its own matte" );
                    }
                    var sMatch = FindEffectItem( sourceEffectId )
                        ?? throw new McpToolException( $"Source effect '{sourceEffectId}' not found" );
                    // The compositions are compared by reference, because the same library entry
                    // is returned for every layer of a composition.
                    if ( !ReferenceEquals(sMatch.composition , comp) )
                    {
                        throw new McpToolException( "the matte source must be a layer of the same composition" );
                    }
                    source = sMatch.item.Effect as Effect2D
                        ?? throw new McpToolException( "the matte source must be a 2D layer" );
                }

                // A null mode leaves the current matte mode unchanged.
                MatteMode? mode = matteMode is null ? null : (MatteMode) LayerRules.ParseMatteMode( matteMode );

                var commands = GlobalCommands.CommandsManager;
                commands.BeginBatch( "mcp: track matte" );
                try
                {
                    // An empty or missing source sets the source to null, which clears an existing
                    // matte.
                    if ( !ReferenceEquals(item.TrackMatteSource, source ) )
                    {
                        commands.Execute( new SetTrackMatteSourceCommand( item , source ) );
                    }
                    if ( mode is { } resolvedMode && resolvedMode != item.TrackMatteMode )
                    {
                        commands.Execute( new ValueChangeCommand( v => item.TrackMatteMode = (MatteMode)v , item.TrackMatteMode , resolvedMode , "mcp: matte mode") );
                    }
                    commands.EndBatch();
                }
                catch
                {
                    commands.CancelBatch();
                    throw;
                }
                return new
                {
                    id = effectId
                    , matteSourceId = item.TrackMatteSource?.Id  // null when cleared
                    , matteMode = LayerRules.MatteModeName( (int) item.TrackMatteMode )// the engine's current MatteMode
                };
            } );
        }

        public object ReorderLayers( int compositionId , string[] effectIds )
        {
            return _dispatcher.Invoke( () =>
            {
                var comp = FindComposition( compositionId ) ?? throw new McpToolException( $"Composition {compositionId} not found" );

                // ReorderElementsCommand lives on the concrete Composition (IElementCollection); IComposition doesn't expose it
                if ( comp.Composition is not Composition ms )
                {
                    throw new McpToolException( "composition has no element list" );
                }

                // Index the CURRENT top-level layers by their logical effect id.
                var topLevel = ms.Elements.ToList();
                // The comparison is ordinal, so effect ids must match exactly, including case.
                var byId = new Dictionary<string, ICompositionElement>( StringComparer.Ordinal );
                foreach ( var el in topLevel )
                {
                    if ( el is TimelineEffectItem tl && tl.Effect is not null )
                    {
                        // Layer wraps an effect → key it by the effect id
                        byId[tl.Effect.Id] = el;
                    }
                }

                // An id of a layer nested inside a folder of this composition is rejected: only top-level layers are reordered.
                foreach ( var id in effectIds ?? Array.Empty<string>() )
                {
                    if ( !byId.ContainsKey( id ) )
                    {
                        var m = FindEffectItem( id );
                        if ( m is not null && ReferenceEquals( m.Value.composition , comp ) )
                        {
                            throw new McpToolException( $"'{id}' is inside a folder — only top-level layers are reordered" );
                        }
                    }
                }

                // Canonical order matching LayerRules.Reorder: its entries map 1:1 to the elements list, with id = effect id or "#i" for a wrapper-less element.
                var canonical = topLevel.Select( el => el is TimelineEffectItem tl && tl.Effect is not null
                    ? tl.Effect.Id : "#" + topLevel.IndexOf( el ) ).ToList();

                // Unspecified layers are appended in their CURRENT relative order by the shared rule
                var neworderIds = LayerRules.Reorder( canonical , effectIds ?? Array.Empty<string>() );

                // Rebuild the live element reference list in that order
                var neworderElements = neworderIds
                    .Select( id => byId.TryGetValue( id , out var el ) ? el : topLevel[int.Parse( id[1..] )] ) // '#'-keyed wrapper-less element
                    .ToList();

                // The reorder is one command over the full new list, so a single undo restores the
                // previous top-level order.
                var cmd = new ReorderElementsCommand( ms.Elements , neworderElements );
                GlobalCommands.CommandsManager.Execute( cmd );

                return new
                {
                    compositionId ,
                    layers = ms.Elements.OfType<TimelineEffectItem>().Select( item => DescribeLayer( item , comp ) ).ToList()
                };
            } );
        }

        public object Duplicate( string effectId , int count )
        {
            return _dispatcher.Invoke( () =>
            {
                // count is a wire primitive a client can exaggerate.
                if ( count < 1 || count > 50 )
                {
                    throw new McpToolException( "count must be 1..50" );
                }

                var match = FindEffectItem( effectId ) ?? throw new McpToolException( $"Effect '{effectId}' not found" );
                var item = match.item;
                var comp = match.composition;

                // AddCompositionElementCommand operates on the concrete Composition (IElementCollection), not IComposition.
                if ( comp.Composition is not NorraNia.LightStream.MediaItems.Composition ms )
                {
                    throw new McpToolException( "composition has no element list" );
                }

                // The clone lands next to its source — same container and right after it.
                var container = item.Parent;
                var collection = ParentCollectionOf( item , ms );
                int sourceIndex = collection.IndexOf( item ); // -1 if absent
                var created = new List<TimelineEffectItem>();

                var commands = GlobalCommands.CommandsManager;
                // Every copy is in one batch, so a clone failure midway cancels the copies already
                // added and one undo removes all of them.
                commands.BeginBatch( "mcp: duplicate layer" );
                try
                {
                    for ( int i = 0 ; i < count ; i++ )
                    {
                        // Each copy is a fresh clone of the source layer.
                        if ( item.Clone() is not TimelineEffectItem copy )
                        {
                            throw new McpToolException( "the layer cannot be cloned" );
                        }

                        // Successive clones go right after the source (index+1,+2,…), preserving the copies' order.
                        commands.Execute( new AddCompositionElementCommand( ms , copy , container , sourceIndex + 1 + i ) );
                        created.Add( copy );
                    }
                    commands.EndBatch();
                }
                catch
                {
                    commands.CancelBatch();
                    throw;
                }

                return new
                {
                    sourceEffectId = effectId,
                    parentCompositionId = comp.ID,
                    // Echo the just-created copies in creation order.
                    created = created.Select( c => new { effectId = c.Effect?.Id, name = c.Header } ).ToList(),
                };
            } );
        }

        public object RemoveKeyframes( string effectId , string paramKey , double? fromSec , double? toSec )
        {
            return _dispatcher.Invoke( () =>
            {
                // Resolve + texture-size guard are the shared resolver's, the same keyframe_add uses.
                var prop = ResolveLeafParam( effectId , paramKey );
                var spline = prop.SplineBase;
                var all = spline?.KeyFrames?.ToList() ?? new List<IKeyFrameBase>();

                // Null bounds are passed on as they are, so LayerRules decides what an open range
                // covers. The list is copied first, so the delete does not touch the collection
                // being read.
                var selected = LayerRules.KeyFramesIn( all, fromSec, toSec ).ToList();

                // One batched delete — DeleteKeyFrameCommand already accepts a collection, so no per-key commands in the undo stack.
                // An empty selection is a no-op that leaves the project untouched.
                if ( selected.Count > 0 )
                {
                    GlobalCommands.CommandsManager.Execute(new DeleteKeyFrameCommand( prop , selected )); 
                }

                return new
                {
                    effectId
                    , paramKey
                    , removed = selected.Count
                    , remainingKeyFrames = spline?.KeyFrames?.Count() ?? 0
                    , mode = prop.Mode.ToString()
                };
            } );
        }

        public object SetFunction( string effectId , string paramKey , FunctionSpec spec )
        {
            return _dispatcher.Invoke<object>( () =>
            {
                var prop = ResolveLeafParam( effectId , paramKey );

                // Functions apply to scalar (double) parameters only.
                if ( prop is not PropertyValue<double> val )
                {
                    throw new McpToolException( "'" + paramKey + "' is not a scalar parameter — functions apply to numbers only" );
                }

                // Empty body and "none" both clear any function — the natural wire spelling for "no function" (idempotent).
                if ( spec == null || string.Equals( spec.Type , "none" , StringComparison.OrdinalIgnoreCase ) )
                {
                    // Clearing returns early, so the min, max and period checks below never run
                    // for "none".
                    GlobalCommands.CommandsManager.Execute( new SetFunctionCommand( val , null ) );
                    return new { effectId , paramKey , function = (object?) null , mode = prop.Mode.ToString() };
                }

                // An unknown name throws inside ParseFunctionType. Every other parsed type that is
                // not Line, Pulse or Noise falls through to the sine function.
                var type = LayerRules.ParseFunctionType( spec.Type );
                PropertyValueFunction function = type switch
                {
                    // TwoWay is the line function's wave orientation: omitted leaves it off.
                    PropertyFunctionType.Line => new PropertyValueFunctionLine { TwoWay = spec.TwoWay ?? false },
                    PropertyFunctionType.Pulse => new PropertyValueFunctionPulse(),
                    PropertyFunctionType.Noise => new PropertyValueFunctionNoise(),
                    _ => new PropertyValueFunctionSin(),
                };

                // Seed min/max from the property's own range BEFORE applying overrides.
                if ( prop is DoublePropertyValue range )
                {
                    function.Minimum = range.Minimum;
                    function.Maximum = range.Maximum;
                }
                if ( spec.Min is { } min ) function.Minimum = min;
                if ( spec.Max is { } max ) function.Maximum = max;
                // The check runs after the overrides, so a single override can conflict with the
                // range seeded from the property. Example: range 0..1 with min 2 only gives 2 > 1
                // and is rejected.
                if ( function.Maximum < function.Minimum )
                {
                    throw new McpToolException( "max must not be less than min" );
                }

                if ( spec.PeriodSec is { } period )
                {
                    // A period of zero or less is rejected, because it is the length of one cycle.
                    if ( period <= 0 )
                    {
                        throw new McpToolException( "period_sec must be positive" );
                    }
                    function.Time = period; // the function's cycle length in seconds
                }
                if ( spec.TimeOffset is { } offset ) function.TimeOffset = offset;
                if ( spec.OffsetY is { } offsetY ) function.OffsetY = offsetY;

                switch ( function )
                {
                    case PropertyValueFunctionSin sin:
                        // Easing is a 0..100 percentage.
                        if ( spec.EaseIn is { } easeIn ) sin.EaseIn = Math.Clamp( easeIn , 0 , 100 );
                        if ( spec.EaseOut is { } easeOut ) sin.EaseOut = Math.Clamp( easeOut , 0 , 100 );
                        break;
                    case PropertyValueFunctionPulse pulse:
                        if ( spec.Impulse is { } impulse ) pulse.Impulse = impulse;
                        if ( spec.Interval is { } interval ) pulse.Interval = interval;
                        break;
                    case PropertyValueFunctionNoise noise:
                        if ( spec.Frequency is { } frequency ) noise.Frequency = frequency;
                        break;
                }

                // SetFunctionCommand is the app's own "set/clear function" operation.
                GlobalCommands.CommandsManager.Execute( new SetFunctionCommand( val , function ) );

                return new { effectId , paramKey , mode = prop.Mode.ToString() , function = CompositionActions.DescribeFunction( function ) };
            } );
        }

        // ---------- Shared shapers ----------

        internal static object DescribeLayer( TimelineEffectItem item , IMediaItemComposition comp )
        {
            var e2D = item.Effect as Effect2D;
            // "percent "is the same 0..100 unit set_layer's opacity input uses, so the value read here can be fed straight back.
            var percent = e2D?.Opacity is { } op ? (double?)FromRange( op , op.Value ) : null; // 0..100 from the fraction
            var groups = item.MaskGroups; // TimelineEffectItem setting; null for a layer without group masks
            return new
            {
                id = item.Effect?.Id,
                parentCompositionId = comp.ID,
                name = item.Header,
                type = item.Effect?.GetType().Name,
                enabled = item.Enable,
                locked = item.IsLocked,
                timeStartSec = item.TimeStart.TotalSeconds,
                timeEndSec = item.TimeEnd.TotalSeconds,
                // null for a non-2D layer with no opacity property — distinguishes "no opacity" from 0%.
                opacityPercent = percent,
                blendMode = LayerRules.BlendModeName( item.BlendMode ),
                color = item.Color, // the timeline tint, "RRGGBB" — settable like the other layer settings
                // Effective track matte (null when the engine has no source) and the engine's matte mode name (still reported when no source is set).
                matteSourceId = item.TrackMatteSource?.Id,
                matteMode = LayerRules.MatteModeName( (int) item.TrackMatteMode ),
                // Group fixture masks, below the standard fields. Null for a layer without group masks.
                groups = groups == null ? null : new
                {
                    enabled = groups.IsEnable,
                    // The EFFECTIVE selection — only the checked groups.
                    selected = groups.Options
                        .Where( o => o.IsSelected )
                        .Select( o => new { id = o.Group.Id.ToString( "N" ), name = o.Header } )
                        .ToList()
                }
            };

        }

        private static object DescribeFunction( PropertyValueFunction fn ) => new
        {
            type = LayerRules.FunctionTypeName( fn.Type ),
            period =  fn.Time,                // the function's cycle length in seconds
            min = fn.Minimum,                 // absolute parameter min / max
            max = fn.Maximum,                 // ^
            timeOffset = fn.TimeOffset,       // time-phase offset
            offsetY = fn.OffsetY,             // vertical offset
        };

        /// <summary>
        /// Maps a 0..100 percentage onto the property's OWN min..max range — the inverse of <see cref="FromRange" />
        /// </summary>
        private static double ToRange( DoublePropertyValue prop , double percent ) =>
            prop.Minimum + ( prop.Maximum - prop.Minimum ) * percent / 100.0;

        /// <summary>
        /// Maps a raw property value to 0..100 across its OWN range, rounded — guarding a
        /// zero-width range from dividing by zero and avoiding a float round-trip artifact in the JSON output.
        /// </summary>
        private static double FromRange( DoublePropertyValue prop , double value )
        {
            var span = prop.Maximum - prop.Minimum;
            // A range of zero or negative width returns the raw value instead of a percent.
            // Example: min 0, max 2 and value 0.5 give 25.
            return span <= 0 ? value : Math.Round( (value - prop.Minimum) / span * 100.0 , 3 );
        }

        /// <summary>
        /// Catalogue of every visual effect: the built-in effects of the engine's EffectFactory.EffectNames()
        /// and the usable ISF effects of the library window, filtered by search and category.
        /// </summary>
        public object EffectCatalog(string? search, string? category)
        {
            return _dispatcher.Invoke(() =>
            {
                var groups = EffectFactory.EffectNames();

                // Built-ins carry no library category, so a category filter leaves their groups empty.
                List<object> OfGroup(int i) => groups[i]
                    .Where(kv => string.IsNullOrWhiteSpace(category)
                              && EffectCatalogRules.Matches(search, new[] { kv.Key.ToString(), kv.Value }, Array.Empty<string>()))
                    .Select(kv => (object)new { key = kv.Key.ToString(), name = kv.Value })
                    .ToList();

                var usable = EffectLibraryHeadless.List()
                    .Where(i => i.Usable)
                    .ToList();

                var library = usable
                    .Where(i => string.IsNullOrWhiteSpace(category)
                             || i.Categories.Any(c =>
                                    string.Equals(c, category.Trim(), StringComparison.OrdinalIgnoreCase)))
                    .Where(i => EffectCatalogRules.Matches(search, new[] { i.Title, i.LocalizedTitle }, i.Categories))
                    .ToList();

                return new
                {
                    transform = OfGroup(0),
                    generators = OfGroup(1),
                    others = OfGroup(2),

                    // The ISF library window's effects — capped, because the library is large.
                    library = library.Take(CatalogLimit).Select(i => new
                    {
                        code = EffectCatalogRules.IsfKey(i.Guid),
                        localizedName = i.LocalizedTitle,
                        // The class name addresses them when two share a localized name.
                        className = string.Equals(i.Title, i.LocalizedTitle, StringComparison.Ordinal) ? null : i.Title,
                        categories = i.Categories,
                    }).ToList(),
                    libraryTotal = usable.Count,
                    libraryMatched = library.Count,

                    // Distinct library categories — the set to filter by (case-insensitive).
                    libraryCategories = usable
                        .SelectMany(i => i.Categories)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
                        .ToList(),

                    note = "Pass 'code' to composition_add_effect. 'library' are the ISF effects of the Effects " +
                           "window (code 'isf:<guid>'); filter them with search / category. Their knobs — numbers, " +
                           "colors, lists and gradients — are listed by composition_get_effect_params."
                };
            });
        }

        /// <summary>
        /// Adds an effect/generator layer to a composition — built-in or ISF library effect.
        /// </summary>
        public object AddEffect( int compositionId, string effectKey)
        {
            return _dispatcher.Invoke(() =>
            {
                // AddCompositionElementCommand needs the concrete Composition class.
                var comp = FindComposition(compositionId)
                    ?? throw new McpToolException($"Composition {compositionId} not found");
                if (comp.Composition is not NorraNia.LightStream.MediaItems.Composition ms)
                {
                    throw new McpToolException(
                        $"Composition {compositionId} has unexpected concrete type " +
                        $"({comp.Composition?.GetType().Name ?? "null"}); " +
                        $"AddEffect requires the canonical Composition class.");
                }

                if (string.IsNullOrWhiteSpace(effectKey))
                {
                    throw new McpToolException("effectKey is required", "effectKey");
                }

                Effect effect;
                string localizedName, enumCode;

                // The library is checked first. A null result means the key is treated as a
                // built-in EffectCodes name.
                var libraryMatch = FindLibraryEffect(effectKey);
                if (libraryMatch is not null)
                {
                    effect = EffectLibraryHeadless.CreateLayerEffect(libraryMatch.Guid)
                        ?? throw new McpToolException(
                            $"Library effect '{libraryMatch.Title}' could not be created.");
                    enumCode     = EffectCatalogRules.IsfKey(libraryMatch.Guid);
                    localizedName = libraryMatch.LocalizedTitle;
                }
                else
                {
                    // ----- Built-in by EffectCodes name -----
                    if (!Enum.TryParse<EffectCodes>(effectKey.Trim(), ignoreCase: true, out var effectCode)
                        || !Enum.IsDefined(typeof(EffectCodes), effectCode))
                    {
                        throw new McpToolException(
                            $"Unknown effect '{effectKey}'. Use a 'code' from effects_list_categories: a " +
                            $"built-in effect name (e.g. 'Color') or 'isf:<guid>' of a library effect.");
                    }

                    // Factory dispatches to the right concrete subclass.
                    effect = _effectFactory.CreateByType(effectCode)
                        ?? throw new McpToolException(
                            $"Effect '{effectKey}' could not be created (factory returned null).");
                    enumCode      = effectCode.ToString();
                    localizedName = effectCode.ToString();
                }

                if (effect is Effect2D e2d)
                {
                    // Reset transform to identity.
                    e2d.Transform.Default();

                    // Library effects are fitted to the mapping field's size.
                    if (libraryMatch is not null)
                    {
                        // Only library effects are resized to the grid. Built-ins keep the size
                        // the factory gives them.
                        e2d.Resize(NorraNia.LSEngine.Instance.Grid.SizeXY);
                    }
                }

                if (libraryMatch is not null)
                {
                    // Two library assets can share a localized title, so the new effect gets a unique header.
                    localizedName = HeaderHelper.GetUniqueName(
                        ms.GetAllTimelineEffects().Cast<TorveRia.Common.Interfaces.INamedObject>(), localizedName);
                    effect.Header = localizedName;
                }

                // Wrap in a TimelineEffectItem spanning the composition.
                var item = _timelineItemFactory.CreateTimelineEffectItem();
                item.SetEffect(effect);
                item.Header = localizedName;
                item.TimeStart = TimeSpan.Zero;
                // The layer spans the whole composition, or one minute when there is no TimeWorld.
                item.TimeEnd = comp.TimeWorld?.World ?? TimeSpan.FromMinutes(1);

                // A null parent with index -1 adds the layer at the top level of the composition.
                var cmd = new AddCompositionElementCommand(ms, item, parent: null, index: -1);
                GlobalCommands.CommandsManager.Execute(cmd);

                return new
                {
                    compositionId,
                    effectId   = effect.Id,
                    effectKey  = enumCode,
                    name = item.Header,
                    timeStartSec = item.TimeStart.TotalSeconds,
                    timeEndSec = item.TimeEnd.TotalSeconds,
                };
            });
        }

        private static LibraryEffectInfo? FindLibraryEffect( string effectKey )
        {
            // ISF keys resolve to one exact asset, unusable or not — add must refuse a failed build rather than substitute another effect.
            if ( EffectCatalogRules.TryParseIsfKey( effectKey.Trim() , out var guid ) )
            {
                // An exact ISF key skips the title lookup and still has to be usable.
                var byKey = EffectLibraryHeadless.List().FirstOrDefault( i => i.Guid == guid )
                    ?? throw new McpToolException( $"Library effect '{effectKey}' not found. List the library with effects_list_categories." );
                return RequireUsable( byKey );
            }

            // A key that looks like an ISF code but doesn't parse is a request for an exact
            // ISF asset, not a title to guess at.
            if ( effectKey.Trim().StartsWith( "isf:" , StringComparison.OrdinalIgnoreCase ) )
            {
                throw new McpToolException( $"'{effectKey}' is not a library effect key: expected 'isf:<guid>' from effects_list_categories." );
            }

            // Built-in code (Color , Text , Oscilloscope …) → not a library asset.
            if ( Enum.TryParse<EffectCodes>( effectKey.Trim() , ignoreCase: true , out var code ) && Enum.IsDefined( typeof( EffectCodes ) , code ) )
            {
                return null;
            }

            var byTitle = EffectLibraryHeadless.List()
                .Where(i => string.Equals(i.Title, effectKey.Trim(), StringComparison.OrdinalIgnoreCase)
                         || string.Equals(i.LocalizedTitle, effectKey.Trim(), StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (byTitle.Count == 0) return null;
            // An ambiguous title fails and lists the codes, instead of picking one.
            if (byTitle.Count > 1)
            {
                throw new McpToolException(
                    $"{byTitle.Count} library effects are named '{effectKey}': pass the code — " +
                    $"{string.Join(", ", byTitle.Select(i => EffectCatalogRules.IsfKey(i.Guid)))}.");
            }
            return RequireUsable(byTitle[0]);
        }

        private static LibraryEffectInfo RequireUsable( LibraryEffectInfo item )
        {
            if ( !item.Usable )
            {
                throw new McpToolException( $"Library effect '{item.Title}' did not compile on this PC and cannot be added." );
            }
            return item;
        }

        /// <summary>
        /// One entry per gradient the engine editor would render for this effect: name, note, current stops.
        /// Shared by the catalogue listing and set_effect_param.
        /// </summary>
        private static IEnumerable<object> DescribeGradients(Effect effect)
            => EffectLibraryHeadless.Gradients(effect).Select(g => new
            {
                key = g.Key,
                name = g.Header,
                type = "effect",   // library parameter group, like "effect"/"transform" for the others
                valueType = "gradient",
                value = EffectCatalogRules.FormatStops(g.Stops),
                mode = g.Animated ? "IsSpline" : "Normal",
                animated = false,
                locked = false,
                note = "Stops [{pos 0..1, color '#RRGGBB'}]. Set it with composition_set_effect_param: "
                     + "a preset name, 'RRGGBB,RRGGBB@0.3,RRGGBB', an array of colors or an array of stops.",
                presets = EffectCatalogRules.PresetNames,
            }).Cast<object>();

        /// <summary>
        /// Sets a gradient parameter on <paramref name="effect"/> and puts the refreshed entry into <paramref name="result"/>.
        /// Returns false when the parameter is not a gradient (the caller falls through to the ordinary leaf path).
        /// </summary>
        private static bool TrySetGradient(Effect effect, string effectId, string paramKey,
                                           object? value, out object? result)
        {
            result = null;
            // The key comparison is ordinal, so a gradient key in different case goes on to the
            // leaf path.
            if (!EffectLibraryHeadless.Gradients(effect).Any(g => string.Equals(g.Key, paramKey, StringComparison.Ordinal)))
            {
                return false;
            }

            var stops = EffectCatalogRules.ParseGradient(value);
            // The reply is re-read after the write, and falls back to the parsed stops if the
            // gradient disappears.
            EffectLibraryHeadless.TrySetGradient(effect, paramKey, stops);

            // Re-read through the same reader as the listing so the echo matches what composition_get_effect_params
            // reports afterwards.
            var now = EffectLibraryHeadless.Gradients(effect).FirstOrDefault(g => g.Key == paramKey);
            result = new { effectId, paramKey, value = EffectCatalogRules.FormatStops(now?.Stops ?? stops) };
            return true;
        }

        /// <summary>
        /// One leaf of the editor's property catalog, tagged with the parameter group it belongs to.
        /// The effect's properties come first, then the layer transform values of a 2D effect, keyed through
        /// <see cref="TransformParamRules"/>.
        /// </summary>
        internal static IEnumerable<(string key, IPropertyValueBase leaf, bool transform)> CollectAllLeaves( Effect effect )
        {
            foreach ( var leaf in CollectPropertyValues( effect.PropertyManager ) )
            {
                yield return ( leaf.Key ?? string.Empty , leaf , false );
            }
            if ( effect is Effect2D e2d && e2d.Transform != null )
            {
                foreach ( var leaf in e2d.Transform.Values )
                {
                    yield return ( TransformParamRules.KeyOf( leaf.Key ?? string.Empty ) , leaf , true );
                }
            }
        }

        /// <summary>
        /// Describes the effect's settable parameters: the editor's properties and the layer transform (position,
        /// scale, rotation — leaves <c>transform.pos</c> …), plus one entry per gradient the effect's editor would
        /// render.
        /// </summary>
        private static List<object> DescribeParams(Effect effect)
        {
            var e2d = effect as Effect2D;
            // A grid-locked layer reports every transform leaf as locked.
            bool locked = e2d is { IsGridSizeLocked: true };

            return CollectAllLeaves(effect)
                .Select(p => (object)new
                {
                    key = p.key,
                    name = p.leaf.Header ?? string.Empty,
                    type = p.transform ? "transform" : "effect",
                    valueType = GetValueTypeName(p.leaf),
                    value = FormatValue(p.leaf.Get()),
                    mode = p.leaf.Mode.ToString(),
                    // A texture size leaf cannot be animated.
                    animated = p.leaf.AllowKeyFrames && p.leaf is not SizePropertyValue,
                    locked = p.transform
                        ? locked || (p.leaf is SizePropertyValue sizeTransform && sizeTransform.IsReadOnly)
                        : false,
                    note = p.transform ? TransformParamRules.HintOf( p.leaf.Key ?? string.Empty ) : string.Empty,
                })
                .Concat(DescribeGradients(effect))
                .ToList();
        }

        /// <summary>
        /// Resolves paramKey to a leaf. A dotted "transform.*" key addresses the live layer transform; 
        /// anything else is an effect-instance property. Transform leaves order their guards first
        /// (locked beats read-only) so each failure names its real cause.
        /// </summary>
        private static IPropertyValueBase FindLeaf( Effect effect, string paramKey)
        {

            // Transform keys are handled first, so an effect property whose key starts with the
            // transform prefix is never reached.
            if ( TransformParamRules.TryStripPrefix( paramKey , out var inner ) )
            {
                return FindTransformLeaf( effect , paramKey , inner );
            }

            var entry = effect.PropertyManager.Get(paramKey)
                ?? throw new McpToolException(
                    $"Parameter '{paramKey}' not found on effect '{effect.GetType().Name}'. " +
                    $"Use composition_get_effect_params to list available keys (the layer transform is addressed as " +
                    $"'transform.pos', 'transform.scl'…).");

            if (entry is not IPropertyValueBase leaf)
            {
                // A gradient is routed through EffectLibraryHeadless's own reader/writer, so say so.
                if (EffectLibraryHeadless.Gradients(effect).Any(g => g.Key == paramKey))
                {
                    throw new McpToolException("Parameter '" + paramKey + "' is a gradient: MCP sets its stops " +
                        "with composition_set_effect_param; keyframes, animation mode and functions of a gradient " +
                        "are not available through MCP.");
                }
                throw new McpToolException(
                    $"Parameter '{paramKey}' is a composite property, not a settable leaf value.");
            }

            return leaf;
        }

        private static IPropertyValueBase FindTransformLeaf(Effect effect, string paramKey, string innerKey)
        {
            var e2d = effect as Effect2D;
            if ( e2d?.Transform is null )
            {
                throw new McpToolException(
                    "Effect '" + effect.GetType().Name + "' is not a 2D layer and has no transform.");
            }

            // A layer locked to the mapping field keeps its transform untouched.
            if (e2d.IsGridSizeLocked)
            {
                throw new McpToolException(
                    "The transform of '" + effect.GetType().Name + "' is locked to the mapping field: this layer " +
                    "lights fixtures by their UV, so its texture always equals the field and its transform stays " +
                    "identity. Change the field size with mapping_set_field_size instead.");
            }

            // Inner transform keys are matched without regard to case.
            var leaf = e2d.Transform.Values.FirstOrDefault(
                v => string.Equals(v.Key, innerKey, StringComparison.OrdinalIgnoreCase));
            if (leaf is null)
            {
                throw new McpToolException(
                    "Transform parameter '" + paramKey + "' not found. Available: " +
                    string.Join(", ", e2d.Transform.Values.Select( v => TransformParamRules.KeyOf(v.Key ?? string.Empty))) + ".");
            }

            // A SizePropertyValue is read-only while the layer's source drives its size.
            if ( leaf is SizePropertyValue size && size.IsReadOnly )
            {
                throw new McpToolException( "'" + paramKey + "' is read-only for '" + effect.GetType().Name + "': the texture size of this layer is set by its " +
                    "source (picture, video, capture). Resize the layer with 'transform.scl' instead." );
            }

            return leaf;
        }

        /// <summary>
        /// Guard of every tool that resolves through ResolveLeafParam (keyframes, mode, functions): a texture size
        /// leaf cannot be animated or driven.
        /// </summary>
        private static IPropertyValueBase RequireAnimatable( IPropertyValueBase leaf , string paramKey )
        {
            if ( leaf is SizePropertyValue )
            {
                throw new McpToolException( "'" + paramKey + "' (texture size) cannot be animated or driven: set it with composition_set_effect_param." );
            }
            return leaf;
        }

        /// <summary>
        /// Range validation after ConvertValueForProperty. For the Size/Resize leaf the value is in pixels — 
        /// validate against the property's own Maximum so an out-of-range wire value is rejected here.
        /// </summary>
        private static void ValidateForLeaf( IPropertyValueBase prop , object? converted )
        {
            if ( prop is SizePropertyValue sizeProp && converted is System.Drawing.Size px)
            {
                var max = sizeProp.Maximum;
                // Width and height must each be between 1 and the property's Maximum, inclusive.
                // Example: with max 4096×4096, a value of 0×100 is rejected.
                if ( px.Width < 1 || px.Height < 1 || px.Width > max.Width || px.Height > max.Height )
                {
                    throw new McpToolException( $"Texture size must be within 1..{max.Width} × 1..{max.Height}, got {px.Width} × {px.Height}." );
                }
            }
        }
    }
}
