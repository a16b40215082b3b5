/*
 * Ordered, enumerable and disposable store of input devices, persisted to an XmlDocument. Devices
 * can be looked up by a serial string, inserted at a position, indexed, removed with a success
 * result, or replaced in place by another device.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace TorveRia.Common.Interfaces
{
    public interface IDmxUsbStorage : IEnumerable<IDmxInDevice>, IDisposable
    {
        public void SaveToXml(XmlDocument document);
        public void LoadFromXml(XmlDocument document);

        IDmxInDevice GetFtdi(string serial);
        IEnumerable<IDmxInDevice> GetDevices();

        void AddDevice(IDmxInDevice device);

        void InsertDevice(int index, IDmxInDevice device);

        bool RemoveDevice(IDmxInDevice device);

        int IndexOf(IDmxInDevice device);

        void ReplaceDevice(IDmxInDevice oldDevice, IDmxInDevice newDevice);

    }
}
