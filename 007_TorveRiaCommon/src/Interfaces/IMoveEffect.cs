/*
 * An effect with a preview resource key that commits channels from render arguments.
 */
namespace TorveRia.Common.Interfaces
{
    public interface IMoveEffect : IHavePreviewResourceKey
    {


        void CommitChannels(IRenderArgs args);
    }
}
