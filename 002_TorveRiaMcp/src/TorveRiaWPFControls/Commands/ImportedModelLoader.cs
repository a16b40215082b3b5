// Stand-in: the 3D-model loader (FBX, OBJ, glTF, USD, Alembic through a native import library) has no
// served library for this build. Load refuses every file with an error in the result; the import paths
// that depend on it (split import, embedded splines and lights, normals recalculation) are kept as
// plain pieces that the callers can run and that find nothing to do.
using System;
using System.Collections.Generic;
using System.Linq;
using NorraNia;
using NorraNia.Fixtures;
using Prism.Events;
using TorveRia.Common;
using TorveRia.Common.Interfaces;

namespace TorveRiaWPFControls.Commands
{
    public static class ImportedModelLoader
    {
        public const string NoLoader = "this build has no 3D-model loader";

        /// <summary>What a load found: geometry, materials and the file's splines and lights.</summary>
        public sealed class LoadResult
        {
            public string Path { get; init; }
            public bool HasGeometry => Submeshes.Count > 0;
            public string Error { get; init; }
            public List<string> Submeshes { get; } = new();
            public List<string> Materials { get; } = new();
            public ModelExtras Extras { get; } = new();
        }

        /// <summary>The splines and lights a model file carries.</summary>
        public sealed class ModelExtras
        {
            public bool Scanned { get; init; }
            public string Error { get; init; }
            public List<string> Splines { get; } = new();
            public List<string> Lights { get; } = new();
        }

        public static LoadResult Load(string path, bool readExtras, IProgress<double> progress) =>
            new LoadResult { Path = path, Error = NoLoader };
    }

    public enum ImportedModelNormalsMode
    {
        FromFile,
        Smooth,
        Flat,
        Smart
    }

    /// <summary>Normals recalculation of imported models as one undo step.</summary>
    public static class ImportedModelNormalsActions
    {
        /// <summary>Sets the normals mode (and smoothing angle) of every model that is not animated; returns how many changed.</summary>
        public static int Apply(IReadOnlyList<SceneImportedModel> models, ImportedModelNormalsMode mode, double? angleDeg, string name)
        {
            var targets = models.Where(m => !m.IsAnimated
                && (m.NormalsMode != mode || angleDeg is { } a && a != m.SmoothAngle)).ToList();
            if (targets.Count == 0) return 0;

            var before = targets.Select(m => (m.NormalsMode, m.SmoothAngle)).ToList();
            GlobalCommands.CommandsManager.Execute(new ValueChangeCommand(v =>
            {
                var values = (List<(ImportedModelNormalsMode Mode, double Angle)>)v;
                for (int i = 0; i < targets.Count; i++) { targets[i].NormalsMode = values[i].Mode; targets[i].SmoothAngle = values[i].Angle; }
            }, before, targets.Select(m => (mode, angleDeg ?? m.SmoothAngle)).ToList(), name));
            return targets.Count;
        }
    }

    /// <summary>The progress operation of a model import (the UI's progress bar: only its outcome is kept).</summary>
    public sealed class ImportedModelProgressScope
    {
        private ImportedModelProgressScope(string path) { Path = path; }

        public string Path { get; }
        public string State { get; private set; } = "loading";
        public string Message { get; private set; }
        public IProgress<double> Progress { get; } = new Progress<double>();

        public static ImportedModelProgressScope BeginImport(string path) => new ImportedModelProgressScope(path);

        public void BeginApplying() => State = "applying";

        public void Succeed(string message) { State = "done"; Message = message; }

        public void Fail(string title, string message) { State = "failed"; Message = title + ": " + message; }
    }

    public sealed class ModelExtrasGroupInfo
    {
        public string Name { get; init; }
        public bool Lights { get; init; }
        public int Count { get; init; }
        public double LengthUnits { get; init; }
        public int? Pixels { get; init; }
        public RenderObjectType Beam { get; init; }
    }

    public sealed class ModelExtrasGroupChoice
    {
        public string Name { get; set; }
        public bool? Lights { get; set; }
        public bool Import { get; set; } = true;
        public int? PixelsPerSpline { get; set; }
        public double? PixelsPerMeter { get; set; }
        public RenderObjectType? Beam { get; set; }
    }

    public sealed class ModelExtrasOptions
    {
        public bool Chain { get; set; }
        public bool CenterPivots { get; set; } = true;
        public int? PixelsPerSpline { get; set; }
        public double? PixelsPerMeter { get; set; }
        public List<ModelExtrasGroupChoice> Groups { get; } = new();
    }

    public sealed class ModelExtrasImportResult
    {
        public Node Root { get; init; }
        public int Splines { get; init; }
        public int Lights { get; init; }
        public List<ModelExtrasGroupInfo> Groups { get; } = new();
    }

    /// <summary>Turns the splines and lights of a loaded file into scene objects; the loader finds none here.</summary>
    public static class ImportedModelExtrasHeadless
    {
        public static List<ModelExtrasGroupInfo> Groups(ImportedModelLoader.LoadResult result) => new List<ModelExtrasGroupInfo>();

        public static ModelExtrasImportResult Import(IScene scene, IEventAggregator events, SceneImportedModel model,
            string importRoot, ImportedModelLoader.LoadResult result, ModelExtrasOptions options) => new ModelExtrasImportResult();
    }

    /// <summary>One scene object per submesh; needs the loader's geometry.</summary>
    public static class ImportedModelSplitImporter
    {
        public static SceneImportedModel Import(IScene scene, IEventAggregator events, string path,
            ImportedModelLoader.LoadResult result) => null;
    }
}
