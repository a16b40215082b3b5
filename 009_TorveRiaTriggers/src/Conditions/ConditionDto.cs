/*
 * Pairs a condition type name with its JSON payload for serialization.
 */
using System.Text.Json;

namespace TorveRia.Triggers.Conditions;

public sealed record ConditionDto(string Type, JsonElement Data);
