using TorveRia.Common.Interfaces.Graphics;

namespace ValdeZa.Rendering
{
    /// <summary>
    /// <see cref="IWallwasherLight"/> renderer that draws nothing.
    /// </summary>
    public sealed class NoOpWallwasherRenderer : IRenderer<IWallwasherLight, IRenderBillboardArgs>
    {
        /// <summary>
        /// Intentionally empty, so wallwashers get no billboard drawn in the viewport.
        /// </summary>
        public void RenderBillboard(IWallwasherLight item, IRenderBillboardArgs args)
        {
        }
    }
}
