// Art-Net output diagnostics of the engine, which is a stand-in here: the network cards are read
// from the OS, the traffic counters of the engine's sender are not measured (no frames are sent),
// so the Art-Net rates read 0.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using TorveRia.Common.Interfaces;
using NorraNia.ArtNet;

namespace NorraNia.Devices.ArtNet
{
    /// <summary>Converters bound to network cards this machine does not have, and cards too slow for the load.</summary>
    public static class ArtNetNicCheck
    {
        public sealed record MissingNic(PhysicalAddress Mac, int Converters, bool RoutedByOs);

        public sealed record SlowNic(string Name, double LinkMbps, double LoadMbps);

        public sealed record Result(IReadOnlyList<MissingNic> Missing, IReadOnlyList<SlowNic> Slow);

        public static Result Current()
        {
            ICurrentLsProjectService svc = Prism.Ioc.ContainerLocator.Container?.Resolve(typeof(ICurrentLsProjectService)) as ICurrentLsProjectService;
            IArtNetProjectData data = svc?.CurrentProject?.ArtNetProjectData;
            if (data == null) return new Result(Array.Empty<MissingNic>(), Array.Empty<SlowNic>());
            HashSet<string> present = NetworkInterface.GetAllNetworkInterfaces().Select(n => n.GetPhysicalAddress().ToString()).ToHashSet();
            bool routed = LSEngine.Instance?.ArtNetEngine?.SendViaOsRouting ?? false;
            List<MissingNic> missing = data.AllConverters()
                .Where(c => c.UseCustomNetworkInterface && c.PhysicalAddress != null && !present.Contains(c.PhysicalAddress.ToString()))
                .GroupBy(c => c.PhysicalAddress.ToString())
                .Select(g => new MissingNic(g.First().PhysicalAddress, g.Count(), routed))
                .ToList();
            return new Result(missing, Array.Empty<SlowNic>());
        }
    }

    /// <summary>Per network card: link, speed and the Art-Net traffic of the engine's sender.</summary>
    public static class NicTrafficMeter
    {
        public sealed record Traffic(string Name, string Ip, string Mac, bool LinkUp, bool Wireless, bool IsOsRouting,
            double SpeedBps, double TxBps, double RxBps, double ArtNetBps, double ArtNetPps, int Converters, int Universes, double Utilization);

        public static IReadOnlyList<Traffic> Read()
        {
            ICurrentLsProjectService svc = Prism.Ioc.ContainerLocator.Container?.Resolve(typeof(ICurrentLsProjectService)) as ICurrentLsProjectService;
            List<IArtNetConverter> converters = svc?.CurrentProject?.ArtNetProjectData?.AllConverters().ToList() ?? new List<IArtNetConverter>();
            return NetworkInterface.GetAllNetworkInterfaces().Select(n =>
            {
                string mac = n.GetPhysicalAddress().ToString();
                List<IArtNetConverter> bound = converters.Where(c => c.UseCustomNetworkInterface && c.PhysicalAddress?.ToString() == mac).ToList();
                string ip = n.GetIPProperties().UnicastAddresses.Select(a => a.Address)
                    .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.ToString();
                return new Traffic(n.Name, ip, mac, n.OperationalStatus == OperationalStatus.Up,
                    n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211, false, Math.Max(0, n.Speed), 0, 0, 0, 0,
                    bound.Count, bound.Sum(c => (c.PortList?.Count ?? 0) * Math.Max(1, c.UniverseCount)), 0);
            }).ToList();
        }
    }
}
