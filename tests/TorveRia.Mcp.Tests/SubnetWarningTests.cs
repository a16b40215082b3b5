using System.Net.NetworkInformation;
using System.Net.Sockets;
using NorraNia.ArtNet;

namespace TorveRia.Mcp.Tests;

/// <summary>A converter's subnet warning against the card of this machine it sends on.</summary>
public class SubnetWarningTests
{
    [Fact]
    public void A_converter_in_the_subnet_of_any_IPv4_address_of_its_card_is_not_warned()
    {
        // the card with the most IPv4 addresses: a converter on its second address is inside too
        NetworkInterface card = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetPhysicalAddress().GetAddressBytes().Length > 0)
            .MaxBy(n => n.GetIPProperties().UnicastAddresses.Count(u => u.Address.AddressFamily == AddressFamily.InterNetwork))!;
        var addresses = card.GetIPProperties().UnicastAddresses.Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork).ToList();
        Assert.NotEmpty(addresses);
        foreach (var own in addresses)
            Assert.Empty(new ArtNetConverter { UseCustomNetworkInterface = true, PhysicalAddress = card.GetPhysicalAddress(), IPUnicast = own.Address }.SubnetWarning);
    }
}
