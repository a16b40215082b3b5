/*
 * A mutable Modbus poll point made of host, TCP port, slave id, register address and an optional
 * tag. By default it targets loopback on the standard Modbus TCP port 502 with slave 1 and address
 * 0.
 */
namespace TorveRia.Common.Modbus
{
    public sealed class PollTarget
    {
        public string Host { get; set; } = "127.0.0.1";
        public int Port { get; set; } = 502;
        public byte SlaveId { get; set; } = 1;
        public ushort Address { get; set; }
        public string Tag { get; set; } = string.Empty;

        public PollTarget()
        {
        }

        public PollTarget(string host, int port, byte slaveId, ushort address, string tag)
        {
            Host = host;
            Port = port;
            SlaveId = slaveId;
            Address = address;
            Tag = tag;
        }

        public override string ToString()
        {
            if (string.IsNullOrWhiteSpace(Tag))
            {
                return $"{Host}:{Port}/slave:{SlaveId}";
            }

            return Tag;
        }
    }
}
