// Draws two colour quads into a render target on the Vulkan device, reads the pixels back and
// writes them to a PNG, then precompiles the built-in shaders: dotnet run --project examples/ValdeZa.Example [output.png]
using System.Drawing;
using System.Windows.Media.Imaging;
using OpenTK.Mathematics;
using Silk.NET.Vulkan;
using TorveRia.Common.Enums.Graphics;
using ValdeZa.Vulkan.VkBackend;

const int Width = 320, Height = 200;
string output = args.Length > 0 ? args[0] : "valdeza-example.png";

using var ctx = new VkContext();
Console.WriteLine($"Vulkan device: {ctx.DeviceName}");
using var device = new VkGraphicsDevice(ctx);
var rsm = new VkRenderStateManager(ctx, device);

var target = (VkRenderTarget)device.CreateRenderTarget(new RenderTargetDesc(Width, Height));
target.Clear(0.08f, 0.08f, 0.12f, 1f);
var quads = new VkColorQuadPipeline(ctx);
quads.Create(target.VkRenderPass);

// The host's frame: a command buffer, the target's pass open on it, the state manager pointed at it.
var cmd = ctx.BeginDedicatedCommands("ValdeZa.Example");
target.BeginRenderPass(cmd);
rsm.SetActiveFrame(cmd, new Extent2D(Width, Height), target.VkRenderPass, quads, null!, null!, null!, null!, null!, null!,
    target.VkFramebuffer, default, null!);
rsm.SetViewport(0, 0, Width, Height);
// Vulkan clip space has y pointing down, so this maps pixel (0, 0) to the top-left corner.
var pixels = Matrix4.CreateOrthographicOffCenter(0, Width, 0, Height, -1, 1);
rsm.DrawColorQuad(Matrix4.CreateTranslation(20, 20, 0) * pixels, new Vector2(180, 120), Color.Orange);
rsm.DrawGradientQuad(Matrix4.CreateTranslation(140, 90, 0) * pixels, new Vector2(160, 90), Color.DeepSkyBlue, Color.MediumVioletRed);
rsm.ClearActiveFrame();
target.EndRenderPass(cmd);
ctx.EndDedicatedCommands(cmd, "ValdeZa.Example");

byte[] rgba = rsm.DownloadTextureData((int)target.ColorTexture.NativeHandle)
              ?? throw new InvalidOperationException("The render target could not be read back.");
var bitmap = new WriteableBitmap(Width, Height);
for (int i = 0; i < rgba.Length; i += 4)
{
    bitmap.Pixels[i] = rgba[i + 2];
    bitmap.Pixels[i + 1] = rgba[i + 1];
    bitmap.Pixels[i + 2] = rgba[i];
    bitmap.Pixels[i + 3] = 255;
}
var encoder = new PngBitmapEncoder();
encoder.Frames.Add(BitmapFrame.Create(bitmap));
using (var file = File.Create(output))
    encoder.Save(file);
Console.WriteLine($"Wrote {Width}x{Height} picture to {Path.GetFullPath(output)}");

// Then the built-in shader stages are compiled ahead of time into a temp cache: the log counts them and
// names each stage that failed; only the first line of each message is printed, not the compiler's output.
VkShaderPrecompiler.PrecompileAll(Directory.CreateTempSubdirectory("valdeza-shaders").FullName,
    line => Console.WriteLine(line.Split('\n')[0].TrimEnd()));

quads.Dispose();
target.Dispose();
