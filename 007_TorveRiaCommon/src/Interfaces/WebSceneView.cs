/*
 * Remote scene viewing. The service reports whether it and video are available, gives a project
 * key and presets, and opens sessions. A session sets viewport, codec, quality and source. It
 * moves the camera by orbit, look, pan, zoom, fly, preset or an explicit pose. It hands out
 * frames: RequestFrame asks for one, and WaitFrameAsync awaits a frame after a given sequence
 * number.
 */
using System.Collections.Generic;

namespace TorveRia.Common.Interfaces
{
    [SmartAssembly.Attributes.DoNotObfuscateType]
    public enum WebSceneQuality
    {
        Low,
        Medium,
        High
    }

    [SmartAssembly.Attributes.DoNotObfuscateType]
    public enum WebSceneSource
    {
        Scene,
        Mapping
    }

    [SmartAssembly.Attributes.DoNotObfuscateType]
    public enum WebSceneCodec
    {
        Jpeg,
        H264
    }

    /// <summary>
    /// Byte-backed and numbered from 1, so zero matches no frame kind.
    /// </summary>
    [SmartAssembly.Attributes.DoNotObfuscateType]
    public enum WebSceneFrameKind : byte
    {
        Jpeg = 1,
        VideoInit = 2,
        Video = 3
    }

    public interface IWebSceneViewService
    {
        bool IsAvailable { get; }
        bool IsVideoAvailable { get; }
        string ProjectKey { get; }
        IWebSceneViewSession Open();
        IReadOnlyList<WebSceneViewPreset> GetPresets();
    }

    public interface IWebSceneViewSession : System.IDisposable
    {
        void SetViewport(int width, int height);
        void SetInteracting(bool value);
        void SetCodec(WebSceneCodec codec);
        void SetQuality(WebSceneQuality quality);
        void SetSource(WebSceneSource source);

        void Orbit(double dx, double dy);
        void Look(double dx, double dy);
        void Pan(double dx, double dy);
        void Zoom(double factor);
        void Fly(double forward, double right, double up, double seconds);
        void ApplyPreset(string id);
        void SetPose(WebSceneCameraPose pose);

        void RequestFrame();
        System.Threading.Tasks.Task<WebSceneFrame> WaitFrameAsync(long afterSeq, System.Threading.CancellationToken ct);
    }
}
