/*
 * A settable integer layer number for objects placed in layers.
 */
namespace TorveRia.Common.Interfaces
{
    public interface ILayerNumbered
    {
        int LayerNumber { get; set; }
    }
}
