/*
 * A recent-project entry: a file name and a date-time stamp.
 */
using System;

namespace TorveRia.Common.Interfaces
{
    public interface ILastProject
    {
        DateTime Datetime { get; set; }

        string Filename { get; set; }
    }
}
