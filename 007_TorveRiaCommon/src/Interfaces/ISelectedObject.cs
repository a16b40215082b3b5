/*
 * Named, cloneable, transformable object with selection and freeze flags, a 3D size and a bounding
 * box.
 */
using System;
using OpenTK.Mathematics;

namespace TorveRia.Common.Interfaces
{
    public interface ISelectedObject : ITransformer, INamedObject, ICloneable
    {
        bool Selected { get; set; }

        Vector3d Size { get; }

        IBoundingBox BoundingBox { get; }

        bool Freeze { get; set; }
    }
}
