using System.Collections.Generic;

namespace TorveRia.Common.Utils
{
    /// <summary>What a project check counted in one loaded project (the source or its save/reload copy).</summary>
    public sealed class ProjectCheckSnapshot
    {
        public List<ProjectCheckScene> Scenes { get; } = new List<ProjectCheckScene>();
        public int TotalLayers { get; set; }
        public int Fixtures { get; set; }
        public int PatchElements { get; set; }
        public int SceneObjects { get; set; }
        public Dictionary<string, int> SceneObjectKinds { get; } = new Dictionary<string, int>();
        public int SkippedSceneObjects { get; set; }
        /// <summary>Preformatted list of the skipped kinds; empty when none were skipped.</summary>
        public string SkippedSceneObjectKinds { get; set; } = string.Empty;
        public List<ProjectCheckIssue> MissingResources { get; } = new List<ProjectCheckIssue>();
        public List<ProjectCheckIssue> EffectProblems { get; } = new List<ProjectCheckIssue>();
    }

    /// <summary>One scene of a checked project and its layer count.</summary>
    public sealed record ProjectCheckScene(string Name, int Layers);

    /// <summary>One problem found in a checked project: where it is and what it is.</summary>
    public sealed record ProjectCheckIssue(string Kind, string Scene, string Layer, string Detail);

    /// <summary>Exit codes of a project check: 0 is ok, anything else failed.</summary>
    public static class ProjectCheckExitCodes
    {
        public const int Ok = 0;
        public const int Failed = 1;

        public static string Describe(int exitCode) => exitCode == Ok ? "ok" : "failed";
    }
}
