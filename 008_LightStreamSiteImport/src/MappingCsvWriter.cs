/*
 * Writes the semicolon-separated mapping table. Rows follow the network plan's controller order,
 * then port numbers 1 up to EffectivePortCount. Each assigned tube gets a row with its DMX start
 * and end addresses within the port's universes. Each port without tubes gets a placeholder row
 * covering the port's whole universe range.
 */
using System.Globalization;
using System.Text;

namespace LightStreamSiteImport;

/// <summary>Таблица маппинга: по одной строке на трубку и по строке на каждый разъём контроллера
/// без трубок.</summary>
public static class MappingCsvWriter
{
    public static void Write(string path, SitePlan plan)
    {
        var config = plan.Config;
        var writer = new StringBuilder();
        // This header fixes the column order, and every row below must write the same 19 fields.
        writer.AppendLine("fixture;panel;fixture_number;length_m;pixels;channels;console;switch;vlan;cabinet_id;controller_id;ip_address;port;slot;start_channel;start_universe;start_address;end_universe;end_address");

        // Grouping keeps the assignment order within each (controller, port) pair, so rows come
        // out in slot order.
        var byController = plan.OrderedAssignments
            .GroupBy(a => (ControllerId: a.Controller.Id, a.Port))
            .ToDictionary(g => g.Key, g => g.ToList());

        foreach (var net in plan.Network.Controllers)
        {
            var universes = plan.Universes[net.Controller.Id];
            for (var port = 1; port <= config.EffectivePortCount; port++)
            {
                // Each port owns a fixed block of universes. Example: StartUniverse 10 with 2
                // universes per port puts port 3 at universe 14.
                var portStartUniverse = universes.StartUniverse + (port - 1) * universes.UniverseCountPerPort;
                if (byController.TryGetValue((net.Controller.Id, port), out var tubes))
                {
                    // Channel counting restarts at 1 on every port.
                    var offset = 0;
                    foreach (var a in tubes)
                    {
                        var channels = config.ChannelsOf(a.Tube.LengthM);
                        var startChannel = offset + 1;
                        offset += channels;
                        // Example: a tube starting at channel 513 with 3 channels maps 513 to
                        // universe 1, address 1, and its last channel 515 to universe 1, address
                        // 3. Both universe values are relative and get the port's start universe
                        // added.
                        var (startUniverse, startAddress) = AddressMath.Locate(startChannel);
                        var (endUniverse, endAddress) = AddressMath.Locate(startChannel + channels - 1);

                        writer.Append(Escape(a.Tube.DisplayName)).Append(';');
                        writer.Append(Escape(a.Tube.PanelFullName)).Append(';');
                        writer.Append(a.Tube.Number).Append(';');
                        writer.Append(a.Tube.LengthM.ToString(CultureInfo.InvariantCulture)).Append(';');
                        writer.Append(config.PixelsOf(a.Tube.LengthM)).Append(';');
                        writer.Append(channels).Append(';');
                        writer.Append(net.ConsoleNumber).Append(';');
                        writer.Append(net.SwitchNumber).Append(';');
                        writer.Append(net.Vlan).Append(';');
                        writer.Append(Escape(a.Lshu.FullName)).Append(';');
                        writer.Append(Escape(a.Controller.Id)).Append(';');
                        writer.Append(net.Ip).Append(';');
                        writer.Append(port).Append(';');
                        writer.Append(a.Slot).Append(';');
                        writer.Append(startChannel).Append(';');
                        writer.Append(portStartUniverse + startUniverse).Append(';');
                        writer.Append(startAddress).Append(';');
                        writer.Append(portStartUniverse + endUniverse).Append(';');
                        writer.Append(endAddress);
                        writer.AppendLine();
                    }
                }
                else
                {
                    // A placeholder row: tube fields are blank, and pixels and channels are 0.
                    writer.Append(';');                         // fixture
                    writer.Append(';');                         // panel
                    writer.Append(';');                         // fixture_number
                    writer.Append(';');                         // length_m
                    writer.Append(0).Append(';');               // pixels
                    writer.Append(0).Append(';');               // channels
                    writer.Append(net.ConsoleNumber).Append(';');
                    writer.Append(net.SwitchNumber).Append(';');
                    writer.Append(net.Vlan).Append(';');
                    writer.Append(Escape(net.Lshu.FullName)).Append(';');
                    writer.Append(Escape(net.Controller.Id)).Append(';');
                    writer.Append(net.Ip).Append(';');
                    writer.Append(port).Append(';');
                    writer.Append(';');                         // slot
                    writer.Append(';');                         // start_channel
                    // The placeholder spans the whole port block, from address 1 of its first
                    // universe to address 512 of its last.
                    writer.Append(portStartUniverse).Append(';');
                    writer.Append(1).Append(';');               // start_address
                    writer.Append(portStartUniverse + universes.UniverseCountPerPort - 1).Append(';');
                    writer.Append(512);
                    writer.AppendLine();
                }
            }
        }

        // UTF8Encoding(true) makes the file start with a byte-order mark.
        File.WriteAllText(path, writer.ToString(), new UTF8Encoding(true));
    }

    /// <summary>
    /// Quotes any value containing a semicolon or a quote and doubles the inner quotes, as CSV
    /// requires.
    /// </summary>
    private static string Escape(string value) =>
        value.Contains(';') || value.Contains('"') ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
}
