using TorveRia.Common.Interfaces.Graphics;

namespace ValdeZa.Rendering
{
    /// <summary>
    /// <see cref="ISpotlightLight"/> renderer that draws nothing.
    /// </summary>
    public sealed class NoOpSpotlightRenderer : IRenderer<ISpotlightLight, IRenderBillboardArgs>
    {
        /// <summary>
        /// Intentionally empty, so spotlights get no billboard drawn in the viewport.
        /// </summary>
        public void RenderBillboard(ISpotlightLight item, IRenderBillboardArgs args)
        {
        }
    }
}
