/*
 * A renderable item, with or without render arguments, plus a channel commit and a preview image.
 */
namespace TorveRia.Common.Interfaces
{
    public interface IRenderMediaItem
    {
        public void Render();

        public void Render(IRenderArgs args);

        public void CommitChannels();


        IPreviewImage PreviewImage { get; }
    }
}
