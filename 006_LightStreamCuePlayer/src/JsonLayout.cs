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
    /// One fixture of the layout: its id and where each of its parts is patched.
    /// </summary>
    public sealed class FixtureExportModel
    {
        [JsonPropertyName("id")]
        public string Id { get; init; } = string.Empty;

        [JsonPropertyName("patch")]
        public List<FixturePatchExportModel> Patch { get; init; } = new();
    }

    /// <summary>
    /// A named group of fixtures, listed by fixture id.
    /// </summary>
    public sealed class FixtureGroupExportModel
    {
        [JsonPropertyName("id")]
        public string Id { get; init; } = string.Empty;

        [JsonPropertyName("fixtures")]
        public List<string> Fixtures { get; init; } = new();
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
