/*
 * Reads a texture's pixels back into CPU memory through two staging buffers used in turn.
 * ScheduleRead records a transition to transfer-source, copies the image into the current write
 * buffer, restores the earlier layout, submits the commands and then flips the write index.
 * TryGetData and GetData map the buffer written most recently, copy it out, optionally flip the
 * rows to bottom-up order and swap R and B when the last requested format was Bgra8Unorm. Dispose
 * passes both buffers to deferred destruction.
 */
using System;
using System.Runtime.InteropServices;
using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Interfaces.Graphics;
using Silk.NET.Vulkan;
using Buffer = Silk.NET.Vulkan.Buffer;

namespace ValdeZa.Vulkan.VkBackend;

public sealed partial class VkPixelReader : IPixelReader, IDisposable
{
   public bool HasData => _hasScheduled;

   private readonly VkContext _ctx;
   private readonly int _width;
   private readonly int _height;
   private readonly int _bufferSize;
   private readonly Buffer[] _stagingBuffers = new Buffer[2];
   private readonly DeviceMemory[] _stagingMemory = new DeviceMemory[2];
   private int _writeIndex;
   private bool _hasScheduled;
   private bool _disposed;
   private PixelReadFormat _lastReadFormat;

   internal VkPixelReader(VkContext ctx, int width, int height, PixelReadFormat format)
   {
      _ctx = ctx;
      _width = width;
      _height = height;
      // Four bytes per pixel, so 1920 by 1080 gives 8,294,400 bytes per staging buffer.
      _bufferSize = width * height * 4;
      _lastReadFormat = format;

      for (int i = 0; i < 2; i++)
      {
         (_stagingBuffers[i], _stagingMemory[i], _) = ctx.CreateBufferPreferCached(
            (ulong)_bufferSize, BufferUsageFlags.TransferDstBit);
      }
   }

   public void ScheduleRead(IRenderTarget source, PixelReadFormat format)
   {
      ScheduleRead(source.ColorTexture, format);
   }

   public unsafe void ScheduleRead(ITexture source, PixelReadFormat format)
   {
      _lastReadFormat = format;
      VkTexture vkTexture = (VkTexture)source;
      ImageLayout savedLayout = vkTexture.CurrentLayout;

      CommandBuffer cmd = _ctx.BeginSingleTimeCommands("ScheduleRead");

      // A null command buffer skips the read without touching the write index or _hasScheduled, so
      // the previous result stays readable.
      if (cmd.Handle == 0)
         return;

      // The image is moved back to savedLayout after the copy, so it ends in the layout recorded
      // in vkTexture.CurrentLayout.
      _ctx.TransitionImageLayoutInCmd(cmd, vkTexture.VkImage, savedLayout, ImageLayout.TransferSrcOptimal);

      // Row length and image height of 0 mean tightly packed rows in Vulkan, so each row is
      // exactly _width * 4 bytes, which is the stride FlipRowsVertically assumes; the extent is
      // this reader's size, not the source's.
      BufferImageCopy copyRegion = new BufferImageCopy
      {
         BufferOffset = 0,
         BufferRowLength = 0,
         BufferImageHeight = 0,
         ImageSubresource = new ImageSubresourceLayers
         {
            AspectMask = ImageAspectFlags.ColorBit,
            MipLevel = 0,
            BaseArrayLayer = 0,
            LayerCount = 1
         },
         ImageOffset = new Offset3D(0, 0, 0),
         ImageExtent = new Extent3D((uint)_width, (uint)_height, 1)
      };

      _ctx.Api.CmdCopyImageToBuffer(cmd, vkTexture.VkImage,
         ImageLayout.TransferSrcOptimal, _stagingBuffers[_writeIndex],
         1, &copyRegion);

      _ctx.TransitionImageLayoutInCmd(cmd, vkTexture.VkImage,
         ImageLayout.TransferSrcOptimal, savedLayout);

      _ctx.EndSingleTimeCommands(cmd, "ScheduleRead", true);

      // The & 1 toggles between 0 and 1; after a read into buffer 0 the index becomes 1.
      _writeIndex = (_writeIndex + 1) & 1;
      _hasScheduled = true;
   }

   /// <summary>
   /// Copies the last read-back into <paramref name="destination"/> (vertically flipped, bottom-up).
   /// Returns false when there is nothing scheduled yet.
   /// </summary>
   public bool TryGetData(Span<byte> destination)
   {
      return TryGetData(destination, flipToBottomUp: true);
   }

   /// <summary>
   /// Top-down variant of <see cref="TryGetData(Span{byte})"/>: copies the read-back as is, without the final
   /// vertical flip, so the bytes stay in the render target's own top-down order. For consumers
   /// that already work top-down.
   /// </summary>
   public bool TryGetDataTopDown(Span<byte> destination)
   {
      return TryGetData(destination, flipToBottomUp: false);
   }

   private unsafe bool TryGetData(Span<byte> destination, bool flipToBottomUp)
   {
      if (!_hasScheduled)
         return false;

      // This is the buffer the latest ScheduleRead wrote: writing 0 sets _writeIndex to 1, and (1
      // + 1) & 1 gives 0.
      int readIndex = (_writeIndex + 1) & 1;

      void* mapped;
      _ctx.Api.MapMemory(_ctx.Device, _stagingMemory[readIndex],
         0, (ulong)_bufferSize, 0, &mapped);

      // A destination shorter than the buffer gets a partial image, and only the whole rows inside
      // copyLen are flipped.
      int copyLen = Math.Min(destination.Length, _bufferSize);
      new Span<byte>(mapped, copyLen).CopyTo(destination);

      _ctx.Api.UnmapMemory(_ctx.Device, _stagingMemory[readIndex]);

      if (flipToBottomUp)
      {
         FlipRowsVertically(destination, copyLen);
      }

      // The format comes from the latest ScheduleRead, or from the constructor if none has run.
      if (_lastReadFormat == PixelReadFormat.Bgra8Unorm)
      {
         SwapRBChannels(destination, copyLen);
      }

      return true;
   }

   /// <summary>
   /// When nothing is scheduled, the result is a zero-filled array of the full size, and no flip or
   /// swap is applied.
   /// </summary>
   public unsafe byte[] GetData()
   {
      byte[] result = new byte[_bufferSize];

      if (!_hasScheduled)
         return result;

      int readIndex = (_writeIndex + 1) & 1;

      void* mapped;
      _ctx.Api.MapMemory(_ctx.Device, _stagingMemory[readIndex], 0, (ulong)_bufferSize, 0, &mapped);

      Marshal.Copy((IntPtr)mapped, result, 0, _bufferSize);

      _ctx.Api.UnmapMemory(_ctx.Device, _stagingMemory[readIndex]);

      FlipRowsVertically(result);

      if (_lastReadFormat == PixelReadFormat.Bgra8Unorm)
      {
         SwapRBChannels(result);
      }

      return result;
   }

   // Vulkan Y увеличивается сверху вниз
   // OpenGL Y увеличивается снизу вверх
   // Перевернуть строки по вертикали
   private void FlipRowsVertically(Span<byte> data, int length)
   {
      int rowBytes = _width * 4;
      int totalRows = length / rowBytes;

      // Rows of up to 4096 bytes (1024 pixels) use the stack buffer; wider rows use a heap array
      // instead.
      Span<byte> tempRow = stackalloc byte[Math.Min(rowBytes, 4096)];
      byte[] heapRow = rowBytes > 4096 ? new byte[rowBytes] : null;
      Span<byte> temp = heapRow != null ? heapRow.AsSpan() : tempRow[..rowBytes];

      // The indices move inward and stop when they meet, so with 5 rows it swaps rows 0 and 4,
      // then 1 and 3, and row 2 stays in place.
      for (int top = 0, bot = totalRows - 1; top < bot; top++, bot--)
      {
         Span<byte> rowTop = data.Slice(top * rowBytes, rowBytes);
         Span<byte> rowBot = data.Slice(bot * rowBytes, rowBytes);

         rowTop.CopyTo(temp);
         rowBot.CopyTo(rowTop);
         temp.CopyTo(rowBot);
      }
   }

   private void FlipRowsVertically(byte[] data)
   {
      FlipRowsVertically(data.AsSpan(), data.Length);
   }

   private static void SwapRBChannels(byte[] data)
   {
      SwapRBChannels(data.AsSpan(), data.Length);
   }

   public void Dispose()
   {
      // Repeated calls return here, so each buffer is queued for destruction only once.
      if (_disposed)
         return;

      _disposed = true;

      for (int i = 0; i < 2; i++)
      {
         _ctx.DeferDestroyBuffer(_stagingBuffers[i], _stagingMemory[i]);
      }
   }
}
