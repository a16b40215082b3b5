/*
 * Observable network device described by a MAC address, an IP address, a name and an info string.
 */
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;

namespace TorveRia.Common.Interfaces
{
    public interface INetworkDevice : INotifyPropertyChanged
    {
        PhysicalAddress PhysicalAddress { get; }
        IPAddress IPAddr { get; }
        string Name { get; }
        string Info { get; }
    }
}
