/*
 * Holds a single settable TimeSpan named World.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace TorveRia.Common.Interfaces
{
    public interface ITimeWorld
    {
        public TimeSpan World { get; set; }




    }
}
