/*
 * An output screen that can render and be closed.
 */
namespace TorveRia.Common.Interfaces
{
    public interface IOutScreen
    {
        public void Close();

        public void Render();
    }
}
