/*
 * Starts each trigger source on loopback inside a TriggerRuntime that has one trigger, and checks
 * the event that reaches the action. Art-Net and OSC packets are built by hand and sent over UDP.
 * The Modbus and weather sources poll small local servers that answer only one kind of request.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using TorveRia.Common.Interfaces;
using TorveRia.Common.Modbus;
using TorveRia.Triggers.Conditions;
using TorveRia.Triggers.Weather;

namespace TorveRia.Triggers.Tests;

/// <summary>Each source on loopback, through the runtime: its input fires a trigger on the address it reports.</summary>
public class SourceTests
{
    /// <summary>
    /// Returns the first event that the recording action runs with; the runtime is disposed when
    /// this method returns.
    /// </summary>
    private static async Task<ITriggerEvent> FireAsync(ITriggerSource source, IAddressableCondition condition, Action send)
    {
        var action = new RecordingAction();
        await using var runtime = new TriggerRuntime([source]);
        runtime.ReplaceTriggers([new Trigger(condition, action)]);
        await runtime.StartAsync();
        send();
        return await action.NextAsync();
    }

    private static byte[] ArtDmx(int universe, params byte[] levels)
    {
        // 18 header bytes come before the levels: the ID, the opcode, the version, sequence and
        // physical bytes left at 0, the universe and the length.
        var p = new byte[18 + levels.Length];
        "Art-Net\0"u8.CopyTo(p);
        // 0x5000 is the ArtDmx opcode, written low byte first; the protocol version 14 and the
        // level count that follow are big-endian, and the universe goes low byte first, so 257
        // gives bytes 1 and 1.
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(8), 0x5000);
        p[11] = 14;
        p[14] = (byte)(universe & 0xFF);
        p[15] = (byte)(universe >> 8);
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(16), (ushort)levels.Length);
        levels.CopyTo(p, 18);
        return p;
    }

    [Fact]
    public async Task ArtNet_reports_changed_channels_as_universe_and_channel()
    {
        int port = Net.FreeUdpPort();
        var ev = await FireAsync(new ArtNetTriggerSource(port, IPAddress.Loopback),
            new EqualCondition("ARTNET", "universe:257/ch:3", "200"),
            () =>
            {
                // A packet with the right ID but too short must be dropped without stopping the
                // source.
                Net.SendUdp(port, "Art-Net\0garbage"u8.ToArray());
                Net.SendUdp(port, ArtDmx(257, 0, 0, 0));
                // The first frame sets all three channels to 0, and only the third then changes to
                // 200; channels in the address count from 1.
                Net.SendUdp(port, ArtDmx(257, 0, 0, 200));
            });
        Assert.Equal(200, ev.Value);
    }

    private static byte[] Osc(string path, string tags, byte[] args)
    {
        static byte[] Str(string s)
        {
            // Pads to a multiple of 4 with at least one zero byte: "/fader/1" has 8 bytes and gets
            // 12, ",f" has 2 and gets 4.
            var b = new byte[(Encoding.ASCII.GetByteCount(s) + 4) & ~3];
            Encoding.ASCII.GetBytes(s, b);
            return b;
        }
        return [.. Str(path), .. Str(tags), .. args];
    }

    [Fact]
    public async Task Osc_reports_the_path_with_its_first_argument_also_inside_a_bundle()
    {
        int port = Net.FreeUdpPort();
        var message = Osc("/fader/1", ",f", [0x3F, 0x40, 0, 0]);   // 0.75f
        // A bundle: its ID, an 8-byte time tag of 1, then the message's size as a 4-byte
        // big-endian count (here 20, so only the low byte is set), then the message.
        byte[] bundle = [.. "#bundle\0"u8, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, (byte)message.Length, .. message];
        var ev = await FireAsync(new OscTriggerSource(port, IPAddress.Loopback),
            new RangeCondition("OSC", "/fader/1", 0.5, 1),
            () =>
            {
                Net.SendUdp(port, Osc("/fader/1", ",i", [0, 0])); // truncated: dropped
                Net.SendUdp(port, bundle);
            });
        Assert.Equal(0.75f, ev.Value);
    }

    [Fact]
    public async Task Modbus_polls_a_holding_register_over_tcp()
    {
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        int port = ((IPEndPoint)server.LocalEndpoint).Port;
        var serve = Task.Run(async () =>
        {
            using var client = await server.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var request = new byte[12];
            await stream.ReadExactlyAsync(request);
            // The 12-byte request is a 7-byte header, the function code and two 2-byte fields;
            // bytes 8 and 9 hold the start register.
            ushort register = BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(8));
            // Echoes the transaction and unit IDs; the length of 5 covers the unit ID, function 3,
            // a byte count of 2 and one register.
            byte[] reply = [request[0], request[1], 0, 0, 0, 5, request[6], 3, 2, 0, 0];
            // Only a read of holding registers (function 3) at register 40 gets 1234; any other
            // request reads 0.
            BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(9), (ushort)(register == 40 && request[7] == 3 ? 1234 : 0));
            await stream.WriteAsync(reply);
            // A second read keeps the connection open until the next request comes or the client
            // closes it.
            await stream.ReadAsync(new byte[12]);
        });
        try
        {
            // Polls one target every 50 ms, and the event's address reports register 40.
            var source = new ModbusTriggerSource(() => [new PollTarget("127.0.0.1", port, 1, 40, "")], TimeSpan.FromMilliseconds(50));
            var ev = await FireAsync(source, new AnyCondition("MODBUS", "40"), () => { });
            Assert.Equal(1234, ev.Value);
        }
        finally
        {
            server.Stop();
        }
    }

    [Fact]
    public async Task Weather_reports_the_provider_fields_of_the_project_location()
    {
        using var http = new HttpListener();
        int port = Net.FreeTcpPort();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        var serve = Task.Run(async () =>
        {
            var ctx = await http.GetContextAsync();
            // The weather data is served only when the city and the key arrive as the query
            // parameters q and appid; any other request gets an empty object, which carries no
            // fields.
            var ok = ctx.Request.QueryString["q"] == "Riga" && ctx.Request.QueryString["appid"] == "key";
            var body = Encoding.UTF8.GetBytes(ok
                ? """{"weather":[{"id":501,"main":"Rain","description":"moderate rain"}],"main":{"temp":-3.5,"humidity":80},"name":"Riga"}"""
                : "{}");
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        });
        // Provider points the source at the local listener instead of a public service.
        var data = new WeatherData
        {
            City = "Riga", ApiKey = "key", PollingEnabled = true, PollIntervalMinutes = 10, Provider = $"http://127.0.0.1:{port}/data/2.5/weather"
        };
        var ev = await FireAsync(new WeatherTriggerSource(() => data),
            new RangeCondition("WEATHER", WeatherFields.Temperature, -10, 0), () => { });
        Assert.Equal(-3.5, ev.Value);
    }

    /// <summary>
    /// A weather data object with settable properties; SaveToXml and LoadFromXml do nothing, since
    /// no project XML is involved.
    /// </summary>
    private sealed class WeatherData : IWeatherProjectData
    {
        public string City { get; set; } = "";
        public string ApiKey { get; set; } = "";
        public bool PollingEnabled { get; set; }
        public int PollIntervalMinutes { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string Provider { get; set; } = "";
        public string CustomUrl { get; set; } = "";
        public string CustomHeaders { get; set; } = "";
        public IList<WeatherFieldMapping> CustomFields { get; } = [];
        public void SaveToXml(System.Xml.XmlDocument document) { }
        public void LoadFromXml(System.Xml.XmlDocument document) { }
    }
}
