/*
 * Writes one semicolon-separated row per controller in the network plan's order: address, prefix,
 * gateway, VLAN, cabinet and console. Serial, MAC and switch port are left blank.
 */
using System.Text;

namespace LightStreamSiteImport;

/// <summary>CSV-реестр сети: по строке на контроллер — модель, адрес, префикс, шлюз, VLAN,
/// шкаф и консоль.</summary>
public static class NetworkCsvWriter
{
    public static void Write(string path, SitePlan plan)
    {
        // The default port layout gets a fixed model name. Every other layout names the converter
        // by its configured port count.
        var model = plan.Config.PortLayout == default(PortLayoutMode)
            ? "Converter 2 Rev 2"
            : $"Converter {plan.Config.PortsPerConverter} ports";

        var writer = new StringBuilder();
        writer.AppendLine("controller_id;cabinet_id;model;serial;mac;ip_address;prefix;gateway;vlan;network_name;switch;switch_port;note");

        foreach (var net in plan.Network.Controllers)
        {
            writer.Append(Escape(net.Controller.Id)).Append(';');
            writer.Append(Escape(net.Lshu.FullName)).Append(';');
            writer.Append(model).Append(';');
            writer.Append(';');                     // serial
            writer.Append(';');                     // mac
            writer.Append(net.Ip).Append(';');
            writer.Append(net.PrefixLength).Append(';');
            writer.Append(net.Gateway).Append(';');
            writer.Append(net.Vlan).Append(';');
            // The network name is derived from the VLAN number, so VLAN 101 becomes "VLAN101".
            writer.Append("VLAN").Append(net.Vlan).Append(';');
            writer.Append("ШУ").Append(net.SwitchNumber).Append(';');
            writer.Append(';');                     // switch_port
            writer.Append("консоль ").Append(net.ConsoleNumber);
            writer.AppendLine();
        }

        File.WriteAllText(path, writer.ToString(), new UTF8Encoding(true));
    }

    /// <summary>
    /// Uses the same quoting rule as the mapping table.
    /// </summary>
    private static string Escape(string value) =>
        value.Contains(';') || value.Contains('"') ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
}
