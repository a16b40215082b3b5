namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>A renderer-owned mesh; the backend reads its vertices.</summary>
public interface IMesh
{
}
