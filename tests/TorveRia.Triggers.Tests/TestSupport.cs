/*
 * Test doubles for the trigger tests. A test pushes events in with QueueSource.Send, and
 * ListenAsync yields them to whatever enumerates it. RecordingAction keeps every event handed to
 * ExecuteAsync in an unbounded channel, and NextAsync waits for the next one. ProjectDouble stands
 * in for ILSProject and serves only an XML document whose root is an empty project element. Net
 * picks free loopback ports and sends UDP datagrams to them.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Channels;
using System.Xml;
using TorveRia.Common.Interfaces;
using TorveRia.Common.PropertyValues;
using TorveRia.Triggers;
using TorveRia.Triggers.Actions;

namespace TorveRia.Triggers.Tests;

/// <summary>Finds properties in a fixed list, as the program's search service finds them in the project.</summary>
internal sealed class ListFinder(params IPropertyValueBase[] properties) : IPropertyValueSearchService
{
    /// <summary>
    /// If several properties share a GUID, FirstOrDefault returns the first one; if none match, it
    /// returns null.
    /// </summary>
    public IPropertyValueBase? Find(Guid id) => properties.FirstOrDefault(p => p.GUID == id);
    /// <summary>
    /// Global controls are never found by name.
    /// </summary>
    public IPropertyValueBase? FindGlobalControl(string name) => null;
}

/// <summary>A project with only its XML document (root "project") and no file, where the trigger configuration keeps the triggers.</summary>
public class ProjectDouble : DispatchProxy
{
    private readonly XmlDocument _document = new();

    public static ILSProject Create()
    {
        // DispatchProxy generates a type that implements ILSProject and derives from
        // ProjectDouble, so casting it back reaches the private document.
        var project = Create<ILSProject, ProjectDouble>();
        ((ProjectDouble)(object)project)._document.LoadXml("<project/>");
        return project;
    }

    /// <summary>
    /// Every interface call arrives here, and only the XmlDocument getter gets an answer; every
    /// other member returns null.
    /// </summary>
    protected override object? Invoke(MethodInfo? method, object?[]? args) =>
        method!.Name == "get_XmlDocument" ? _document : null;
}

/// <summary>Records the events it ran for; throws instead when told to.</summary>
internal sealed class RecordingAction(bool fail = false) : IAction
{
    /// <summary>
    /// The channel is unbounded and nothing completes it, so the TryWrite in ExecuteAsync never
    /// fails.
    /// </summary>
    public Channel<ITriggerEvent> Runs { get; } = Channel.CreateUnbounded<ITriggerEvent>();

    public ValueTask ExecuteAsync(ITriggerEvent ev, CancellationToken ct)
    {
        // When fail is set, the call throws before writing, so that run leaves no event in Runs.
        if (fail)
            throw new InvalidOperationException("boom");
        Runs.Writer.TryWrite(ev);
        return ValueTask.CompletedTask;
    }

    public async Task<ITriggerEvent> NextAsync()
    {
        // If no event arrives within ten seconds, ReadAsync throws OperationCanceledException, so
        // the test fails instead of hanging.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        return await Runs.Reader.ReadAsync(timeout.Token);
    }

    public string Serialize() => "recording";
    /// <summary>
    /// Clones share this instance, so they record into the same channel.
    /// </summary>
    public object Clone() => this;
}

/// <summary>A source fed by the test.</summary>
internal sealed class QueueSource(string id, bool fail = false) : ITriggerSource
{
    private readonly Channel<ITriggerEvent> _queue = Channel.CreateUnbounded<ITriggerEvent>();

    public string SourceId => id;

    public void Send(string address, object? value) =>
        _queue.Writer.TryWrite(new TriggerEvent(DateTime.UtcNow, id, address, value));

    public async IAsyncEnumerable<ITriggerEvent> ListenAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // An async iterator does nothing until it is enumerated, so this port-in-use exception
        // surfaces on the first MoveNextAsync.
        if (fail)
            throw new SocketException((int)SocketError.AddressAlreadyInUse);
        // Nothing completes the writer, so listening ends only when ct is cancelled.
        await foreach (var ev in _queue.Reader.ReadAllAsync(ct))
            yield return ev;
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

internal static class Net
{
    public static int FreeUdpPort()
    {
        // Binding to port 0 lets the OS pick a free port, which is released again when the probe
        // is disposed.
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    public static int FreeTcpPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static void SendUdp(int port, byte[] packet)
    {
        using var udp = new UdpClient();
        // The client is unbound, so the OS chooses the source port.
        udp.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, port));
    }
}
