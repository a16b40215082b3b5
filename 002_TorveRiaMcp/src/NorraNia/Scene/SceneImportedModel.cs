using TorveRiaWPFControls.Commands;

namespace NorraNia
{
    /// <summary>A 3D model file shown in the scene (its geometry comes from the model loader).</summary>
    public class SceneImportedModel : SceneItem
    {
        public override SceneObjectType SceneObjectType => SceneObjectType.ObjModel;

        public string FilePath { get; set; }

        public string LoadError { get; private set; }

        public bool IsAnimated { get; set; }

        public ImportedModelNormalsMode NormalsMode { get; set; } = ImportedModelNormalsMode.FromFile;

        /// <summary>Smoothing angle in degrees for the automatic normals.</summary>
        public double SmoothAngle { get; set; } = 30;

        public int FileSplines { get; private set; }

        public int FileLights { get; private set; }

        public void SetFileExtrasCounts(int splines, int lights)
        {
            FileSplines = splines;
            FileLights = lights;
        }

        /// <summary>Takes the loaded geometry; false (with LoadError) when the load brought none.</summary>
        public bool ApplyLoadResult(ImportedModelLoader.LoadResult result, string path, bool setHeader, bool countExtras)
        {
            FilePath = path;
            if (result is null || !result.HasGeometry)
            {
                LoadError = result?.Error ?? "no geometry";
                return false;
            }

            LoadError = null;
            if (setHeader) Header = System.IO.Path.GetFileNameWithoutExtension(path);
            if (countExtras && result.Extras.Scanned) SetFileExtrasCounts(result.Extras.Splines.Count, result.Extras.Lights.Count);
            return true;
        }
    }
}
