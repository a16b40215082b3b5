using System.Drawing;
using OpenTK.Mathematics;

namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>Draws line strips, one at a time or batched.</summary>
public interface ILineRenderer
{
    void BeginBatch();
    void EndBatch(Matrix4 drawMvp);
    void RedrawBatch(Matrix4 drawMvp);
}
