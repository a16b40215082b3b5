/*
 * Named, equatable manufacturer with a read-only integer id and a settable image string.
 */
using System;

namespace TorveRia.Common.Interfaces
{
    public interface IManufacturer : INamedObject, IEquatable<IManufacturer>
    {
        int id { get; }
        string image { get; set; }
    }
}
