using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LightStreamCuePlayer
{
    /// <summary>
    /// Top-level shape of a patch layout file, matching the lowercase "fixtures" and "groups" keys.
    /// </summary>
    public sealed class FixturesExportModel
    {
        [JsonPropertyName("fixtures")]
        public List<FixtureExportModel> Fixtures { get; init; } = new();

        [JsonPropertyName("groups")]
        public List<FixtureGroupExportModel> Groups { get; init; } = new();
    }

    /// <summary>
    /// Where a fixture sits in the DMX output: which universe, its start address and how many
    /// channels it spans.
    /// </summary>
    public sealed class FixturePatchExportModel
    {
        [JsonPropertyName("universe")]
        public int Universe { get; init; }

        [JsonPropertyName("address")]
        public int Address { get; init; }

        [JsonPropertyName("channels")]
        public int Channels { get; init; }
    }
}
