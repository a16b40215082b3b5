namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>Times named GPU zones; BeginZone returns the token EndZone closes.</summary>
public interface IGpuZoneProfiler
{
    int BeginZone(string label);
    void EndZone(int token);
}
