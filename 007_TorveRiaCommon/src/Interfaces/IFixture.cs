/*
 * Named, cloneable, equatable fixture identified by a Guid, with an optional manufacturer number.
 */
using System;

namespace TorveRia.Common.Interfaces
{
    public interface IFixture : INamedObject, ICloneable, IEquatable<IFixture>
    {


        public Guid guid { get; }
        public int? manufacturer { get; }



    }
}
