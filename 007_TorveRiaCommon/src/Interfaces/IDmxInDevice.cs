/*
 * A named, disposable device that exposes a ReceiveData event.
 */
using System;
using TorveRia.Common.Events;

namespace TorveRia.Common.Interfaces
{
    public interface IDmxInDevice : IDevice, IDisposable, INamedObject
    {
        public event OnReceiveData ReceiveData;
    }
}
