/*
 * Read-only total duration and elapsed time.
 */
using System;

namespace TorveRia.Common.Interfaces
{
    public interface ITimeManagerContainer
    {
        TimeSpan Duration { get; }

        TimeSpan Elapsed { get; }
    }
}
