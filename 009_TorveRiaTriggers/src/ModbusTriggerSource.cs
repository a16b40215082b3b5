using System.Buffers.Binary;
using System.Globalization;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using NLog;
using TorveRia.Common.Modbus;

namespace TorveRia.Triggers;

/// <summary>
/// Modbus in: polls the holding register of each <see cref="PollTarget"/> over Modbus TCP (function 3, one
/// register) and reports a register whose value changed as a "MODBUS" event. The address is the target's Tag
/// when it has one, else the register number; the value is the register as an int 0–65535. A target that does
/// not answer is logged and asked again at the next poll.
/// </summary>
public sealed class ModbusTriggerSource : ITriggerSource
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(2);

    private readonly Func<IEnumerable<PollTarget>> _targets;
    private readonly TimeSpan _interval;
    private readonly Dictionary<(string Host, int Port), TcpClient> _connections = new();
    private readonly Dictionary<string, int> _last = new();
    private ushort _transaction;

    /// <param name="targets">The registers to poll (the project's), read again at every poll so edits take effect.</param>
    /// <param name="interval">Time between polls; half a second when null.</param>
    public ModbusTriggerSource(Func<IEnumerable<PollTarget>> targets, TimeSpan? interval = null)
    {
        _targets = targets ?? throw new ArgumentNullException(nameof(targets));
        _interval = interval ?? TimeSpan.FromMilliseconds(500);
    }

    public string SourceId => "MODBUS";

    public async IAsyncEnumerable<ITriggerEvent> ListenAsync([EnumeratorCancellation] CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                foreach (var target in _targets().ToList())
                {
                    int? value = await ReadRegisterAsync(target, ct).ConfigureAwait(false);
                    if (value is not { } v)
                        continue;
                    var address = string.IsNullOrWhiteSpace(target.Tag)
                        ? target.Address.ToString(CultureInfo.InvariantCulture)
                        : target.Tag;
                    if (_last.TryGetValue(address, out var old) && old == v)
                        continue;
                    _last[address] = v;
                    yield return new TriggerEvent(DateTime.UtcNow, SourceId, address, v);
                }

                try
                {
                    await Task.Delay(_interval, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    yield break;
                }
            }
        }
        finally
        {
            CloseAll();
        }
    }

    /// <summary>One Read Holding Registers request; null when the target fails or answers with an exception.</summary>
    private async Task<int?> ReadRegisterAsync(PollTarget target, CancellationToken ct)
    {
        var key = (target.Host, target.Port);
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(Timeout);
            if (!_connections.TryGetValue(key, out var client))
            {
                // Stored before connecting, so a failed connect is disposed with the rest below.
                _connections[key] = client = new TcpClient();
                await client.ConnectAsync(target.Host, target.Port, timeout.Token).ConfigureAwait(false);
            }

            var stream = client.GetStream();
            var id = ++_transaction;
            var request = new byte[12];
            BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(0), id);
            BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(2), 0);   // protocol: Modbus
            BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(4), 6);   // bytes that follow
            request[6] = target.SlaveId;
            request[7] = 3;                                               // read holding registers
            BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(8), target.Address);
            BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(10), 1);
            await stream.WriteAsync(request, timeout.Token).ConfigureAwait(false);

            var header = new byte[7];
            await stream.ReadExactlyAsync(header, timeout.Token).ConfigureAwait(false);
            int length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4));
            if (length < 2 || length > 253)
                throw new InvalidDataException($"Modbus reply length {length}");
            var body = new byte[length - 1];
            await stream.ReadExactlyAsync(body, timeout.Token).ConfigureAwait(false);
            if (BinaryPrimitives.ReadUInt16BigEndian(header) != id)
                throw new InvalidDataException("Modbus reply to another request");
            if ((body[0] & 0x80) != 0)
            {
                Log.Warn("Modbus {0} register {1}: exception {2}", target, target.Address, body.Length > 1 ? body[1] : 0);
                return null;
            }
            if (body.Length < 4 || body[1] < 2)
                throw new InvalidDataException("Modbus reply too short");
            return BinaryPrimitives.ReadUInt16BigEndian(body.AsSpan(2));
        }
        catch (Exception ex) when (!ct.IsCancellationRequested && ex is SocketException or IOException
                                       or OperationCanceledException or InvalidDataException)
        {
            // The connection is dropped and opened again at the next poll.
            Log.Warn("Modbus {0} register {1}: {2}", target, target.Address, ex.Message);
            if (_connections.Remove(key, out var broken))
                broken.Dispose();
            return null;
        }
    }

    private void CloseAll()
    {
        foreach (var client in _connections.Values)
            client.Dispose();
        _connections.Clear();
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
