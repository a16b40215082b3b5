/*
 * A point with a double-precision 3D position and a float size.
 */
using OpenTK.Mathematics;

namespace TorveRia.Common.Interfaces
{
    public interface IPatchPoint
    {
        Vector3d Position { get; set; }

        float Size { get; set; }
    }
}
