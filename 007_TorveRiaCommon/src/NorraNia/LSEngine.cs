// Stand-in for the engine object of the program that these files were cut from: it holds the
// parts of the running engine that other parts reach through LSEngine.Instance (the Art-Net
// engine, the USB DMX devices, the mapping grid, the run state). It renders nothing itself; the
// host sets it up and fills these members.
using TorveRia.Common.Enums;
using TorveRia.Common.Interfaces;

namespace NorraNia
{
    /// <summary>The running engine; <see cref="Instance"/> is null until the host creates one.</summary>
    public class LSEngine
    {
        public static LSEngine Instance { get; set; }

        /// <summary>False in a second copy of the program, which leaves the shared servers to the first.</summary>
        public bool IsNewInstance { get; set; } = true;

        public IArtNetEngine ArtNetEngine { get; set; }

        public IDmxUsbStorage DmxUsbService { get; set; }

        /// <summary>The mapping field.</summary>
        public IGrid Grid { get; set; }

        public RunStatus EngineRunningStatus { get; set; } = RunStatus.Stopped;

        /// <summary>Raised when the patch or the scene changed and what depends on them must be rebuilt.</summary>
        public event EventHandler PatchAndSceneUpdated;

        public void UpdatePatchAndScene() => PatchAndSceneUpdated?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// How the host makes a new empty project current (the engine's reset); the argument says
        /// whether the devices of the old project are kept.
        /// </summary>
        public Action<bool> NewProject { get; set; }

        /// <summary>Resets the engine to a new empty project.</summary>
        public void StartNew(bool keepDevices) => NewProject?.Invoke(keepDevices);

        /// <summary>Completes once the first previews of a new project are drawn (no previews are drawn here).</summary>
        public Task WaitForInitialPreviewBatchAsync() => Task.CompletedTask;
    }
}
