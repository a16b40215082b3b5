/*
 * Contract for a named, disposable device with a type code, a run status and a visibility flag
 * that can be started and stopped.
 */
namespace TorveRia.Common.Interfaces
{
    using TorveRia.Common.Enums;

    using SmartAssembly.Attributes;

    using OpenTK.Mathematics;

    using System;

    [DoNotObfuscateType]
    public interface IDevice : IDisposable, INamedObject
    {
        DeviceTypeCode DeviceType { get; }
        RunStatus Status { get; }
        bool Visible { get; set; }
        void Start();
        void Stop();
        /// <summary>
        /// The default Restart calls Stop and then Start in that order.
        /// </summary>
        void Restart()
        {
            Stop();
            Start();
        }
    }
}
