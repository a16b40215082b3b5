namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>Previews the output gamma curves of the R, G, B and W channels.</summary>
public interface IGammaPreviewPipeline : IDisposable
{
    bool IsReady { get; }
    void UploadLuts(byte[] lutR, byte[] lutG, byte[] lutB, byte[] lutW);
}
