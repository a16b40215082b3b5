using System;
using System.Diagnostics.CodeAnalysis;

namespace TorveRia.Common
{
    /// <summary>
    /// Represents a single DMX channel address, identified by its universe id and address within the universe, both starting at 1.
    /// </summary>
    public readonly struct AddressUniverse : IComparable<AddressUniverse>, IEquatable<AddressUniverse>
    {
        /// <summary>
        /// Stored as given: the constructor never checks that the address is within 1-512 or that
        /// the universe is positive.
        /// </summary>
        private readonly int _channel;
        private readonly int _universe;

        public AddressUniverse(int address, int universe)
        {
            _channel = address;
            _universe = universe;
        }

        public int Address => _channel;
        public int Universe => _universe;

        /// <summary>
        /// Steps one channel forward; from (512, 1) this gives (1, 2).
        /// </summary>
        public AddressUniverse Increment()
        {
            return this + 1;
        }

        /// <summary>
        /// Steps past a whole fixture, so the result is the first channel of the next fixture, e.g.
        /// (510, 1) + 4 = (2, 2).
        /// </summary>
        public AddressUniverse Increment(int fixtureChannelsCount)
        {
            return this + fixtureChannelsCount;
        }

        /// <summary>
        /// Moves by count + value - 1 channels, so a value of 1 lands exactly count channels on.
        /// </summary>
        public AddressUniverse Add(int fixtureChannelsCount, int value)
        {
            return this + (fixtureChannelsCount + value - 1);
        }

        /// <summary>
        /// Advances the address by a positive offset, rolling over to the next universe as needed.
        /// </summary>
        /// <param name="lhs">The address to offset.</param>
        /// <param name="address">Number of addresses to advance across 512-wide universes.</param>
        public static AddressUniverse operator +(AddressUniverse lhs, int address)
        {
            // 1. Convert the 1-based current address and the movement delta to a 0-based abstract sequence.
            var abst_curr_addr = lhs.Address + address - 1;

            // 2. Calculate the carried universes and the new 1-based address within the new universe.
            var carried_universes = abst_curr_addr / 512;
            // The address wraps into 1-512 while whole 512-blocks carry into the universe, e.g.
            // (500, 1) + 20 gives 519, which becomes (7, 2).
            var new_unvrs_addr = abst_curr_addr % 512 + 1;
            var new_unvrs = lhs.Universe + carried_universes;
            return new AddressUniverse(new_unvrs_addr, new_unvrs);
        }

        /// <summary>
        /// Moves the address by a negative offset, rolling over to the previous universe as needed.
        /// </summary>
        /// <param name="lhs">The address to offset.</param>
        /// <param name="address">Number of addresses to move back across 512-wide universes.</param>
        public static AddressUniverse operator -(AddressUniverse lhs, int address)
        {
            // 1. Convert the 1-based current address and the movement to a 0-based abstract sequence.
            var abst_curr_addr = lhs.Address - address - 1;

            // 2. Calculate the borrowed universes, ensuring safe handling of negative ranges.
            var borrowed_universes = (int)Math.Ceiling(-abst_curr_addr / 512.0);

            // 3. Calculate the new abstract position relative to the new universe boundaries.
            var new_unvrs_addr = (abst_curr_addr % 512 + 512) % 512 + 1;

            // 4. Calculate the new lower universe.
            var new_unvrs = lhs.Universe - borrowed_universes;

            // Worked example: (3, 2) - 5 gives -3, borrows Ceiling(3/512) = 1 universe and wraps
            // to 510, so the result is (510, 1).
            return new AddressUniverse(new_unvrs_addr, new_unvrs);
        }

        public static bool operator ==(AddressUniverse lhs, AddressUniverse rhs) =>
            lhs.Equals(rhs);

        public static bool operator !=(AddressUniverse lhs, AddressUniverse rhs) =>
            !lhs.Equals(rhs);

        /// <inheritdoc/>
        public override bool Equals([NotNullWhen(true)] object? obj) =>
            obj is AddressUniverse other && Equals(other);

        public bool Equals(AddressUniverse other) =>
            Address == other.Address && Universe == other.Universe;

        public override int GetHashCode() =>
            HashCode.Combine(Address, Universe);

        /// <summary>
        /// Ordering is universe first and address second, the same order CompareTo uses.
        /// </summary>
        public static bool operator >(AddressUniverse lhs, AddressUniverse rhs)
        {
            if (lhs.Universe > rhs.Universe) return true;
            if (lhs.Universe == rhs.Universe && lhs.Address > rhs.Address) return true;
            return false;
        }
        public static bool operator <(AddressUniverse lhs, AddressUniverse rhs)
        {
            if (lhs.Universe < rhs.Universe) return true;
            if (lhs.Universe == rhs.Universe && lhs.Address < rhs.Address) return true;
            return false;
        }

        /// <summary>
        /// The tuple comparison sorts by universe and then by address, in line with the &lt; and
        /// &gt; operators.
        /// </summary>
        public int CompareTo(AddressUniverse other)
        {
            return (Universe, Address).CompareTo((other.Universe, other.Address));
        }
    }
}
