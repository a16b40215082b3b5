/*
 * Abstracts a compute program. Callers bind it, attach storage buffers and 3D textures, dispatch
 * groups and place barriers. ScheduleReadback returns a slot that ReadbackResult later copies into
 * a span.
 */
using OpenTK.Mathematics;

namespace TorveRia.Common.Interfaces.Graphics;

public interface IComputePipeline : IDisposable
{
	void Bind();
	void Unbind();

	void SetStorageBuffer(int binding, IStorageBuffer buffer);
	void UnbindStorageBuffer(int binding);

    void BindTexture3D(int unit, ITexture3D texture);

	void Dispatch(int groupsX, int groupsY, int groupsZ);
	void MemoryBarrier();

	IShaderProgram Uniforms { get; }

	void ResetReadbacks();
	int ScheduleReadback(IStorageBuffer buffer, ulong sizeBytes);
	void ReadbackResult<T>(int slotIndex, Span<T> destination) where T : unmanaged;

	/// <summary>Waits for dispatches still in flight. The default has nothing to wait for.</summary>
	public void DrainAsyncDispatch()
	{
	}
}
