using System;
using System.Collections.Generic;
using System.Drawing;
using TorveRia.Common.Interfaces.Graphics;
using OpenTK.Mathematics;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Vulkan implementation of <see cref="ITextRenderer"/> using VkUiTextPrinter.
/// </summary>
public sealed class VkTextRenderer : ITextRenderer
{
    private readonly VkContext _ctx;
    private VkUiTextPrinter? _printer;
    private bool _disposed;

    // ---- Crisp (per-scale) transient printers ----
    // Each crisp printer bakes its atlas at the final on-screen pixel size, so the glyphs
    // are only snapped to whole pixels and never upsampled. Kept in a small LRU cache
    // with a hard px ceiling, and disposed in Dispose().
    private const int CrispMinPx = 6;
    /// <summary>
    /// Crisp printers are only built for atlas sizes from 6 to 160 px; anything outside falls back
    /// to scaling the shared printer's atlas.
    /// </summary>
    private const int CrispMaxPx = 160;
    /// <summary>
    /// Soft cap on cached crisp printers. Eviction is skipped while a batch is open, so during a
    /// batch the cache can grow past 8.
    /// </summary>
    private const int CrispBudget = 8;

    /// <summary>
    /// Nesting count of open BeginBatch calls. Printers created mid-batch are opened this many
    /// times so their later EndBatch calls balance.
    /// </summary>
    private int _batchDepth;
    private long _crispTick;   // monotonic last-use, for LRU

    private System.Drawing.Font? _crispFont;

    public const float CrispInkOpacity = 0.75f;

    /// <summary>
    /// Tries Segoe UI at 100 px and checks the resolved family name, because a missing family may
    /// be silently substituted. Otherwise it falls back to the shared printer's font. The result is
    /// cached after the first call.
    /// </summary>
    private System.Drawing.Font CrispFont()
    {
        if (_crispFont != null)
        {
            return _crispFont;
        }
        try
        {
            var f = new System.Drawing.Font(new System.Drawing.FontFamily("Segoe UI"), 100f, System.Drawing.FontStyle.Regular,
                System.Drawing.GraphicsUnit.Pixel);
            if (string.Equals(f.FontFamily.Name, "Segoe UI", System.StringComparison.OrdinalIgnoreCase))
            {
                return _crispFont = f;
            }
            f.Dispose();
        }
        catch
        {
        }
        // Only reached after Init, since GetCrispPrinter calls EnsureInit first.
        return _crispFont = _printer!.Font;
    }

    private readonly object _crispLock = new object();

    private sealed class CrispEntry
    {
        public VkUiTextPrinter Printer = null!;
        public long LastUse;
        /// <summary>
        /// How many BeginBatch calls this printer has received and not yet ended. EndBatch only
        /// ends printers whose count is above zero.
        /// </summary>
        public int BatchDepth;
    }

    // Keyed by atlas pixel size (scale quantized to whole px). Distinct zoom values that
    // land on the same whole pixel share one printer.
    private readonly Dictionary<int, CrispEntry> _crisp = new();

    public VkTextRenderer(VkContext ctx)
    {
        _ctx = ctx;
    }

    public void Init()
    {
        // Idempotent: a second Init keeps the existing printer.
        if (_printer != null) return;

        FontFamily family;
        try
        {
            family = new FontFamily("Segoe UI Light");
        }
        catch
        {
            // Falls back to the generic sans-serif family when the requested family cannot be
            // constructed.
            family = FontFamily.GenericSansSerif;
        }

        var font = new Font(family, 100f, FontStyle.Regular, GraphicsUnit.Pixel);
        _printer = new VkUiTextPrinter(_ctx, font, 48);
    }

    public float GetWidth(string text)
    {
        EnsureInit();
        return _printer!.GetWidth(text);
    }

    public float GetHeight(string text)
    {
        EnsureInit();
        return _printer!.GetHeight(text);
    }

    public void Print(string text, Matrix4 mvp, Color color, bool flipVertical = false)
    {
        EnsureInit();
        _printer!.Print(text, mvp, color, flipVertical);
    }

    public void BeginBatch()
    {
        EnsureInit();
        _printer!.BeginBatch();
        lock (_crispLock)
        {
            _batchDepth++;
            // Already-cached crisp printers join the batch so that all text in it flushes
            // together.
            foreach (var entry in _crisp.Values)
            {
                entry.Printer.BeginBatch();
                entry.BatchDepth++;
            }
        }
    }

    public void EndBatch()
    {
        _printer?.EndBatch();
        lock (_crispLock)
        {
            // Clamped at zero, so an unmatched EndBatch cannot drive the depth negative.
            if (_batchDepth > 0) _batchDepth--;
            foreach (var entry in _crisp.Values)
            {
                if (entry.BatchDepth > 0)
                {
                    entry.BatchDepth--;
                    entry.Printer.EndBatch();
                }
            }
        }
    }

    // ---- Crisp path ----

    /// <summary>Whole-pixel atlas size a text scale rounds to. 0 = the scale is not a
    /// positive finite value (see <see cref="PrintCrisp"/>).</summary>
    public static int CrispPixelSize(int atlasPixelSize, float scale)
    {
        // The negated comparison also rejects NaN, which fails every comparison, as well as zero
        // and negatives.
        if (!(scale > 0f) || float.IsInfinity(scale))
        {
            return 0;
        }
        // Rounds half up, e.g. atlas 48 at scale 1.3 gives 62.4 + 0.5, which floors to 62. Scale
        // 1.31 gives 62.88 + 0.5, which floors to 63.
        return (int)MathF.Floor(atlasPixelSize * scale + 0.5f);
    }

    /// <summary>Round-half-up to a whole pixel — pen origin / rect snap.</summary>
    public static float SnapPixel(float v) => MathF.Floor(v + 0.5f);

    /// <summary>The given colour with its alpha scaled by <see cref="CrispInkOpacity"/>.</summary>
    public static System.Drawing.Color CrispInk(System.Drawing.Color color)
        => System.Drawing.Color.FromArgb(
            (int)MathF.Round(color.A * CrispInkOpacity), color.R, color.G, color.B);

    /// <summary>Pixel-crisp string print at <paramref name="scale"/>x its atlas size, with
    /// pen origin (x,y) screen-px from top-left.</summary>
    public void PrintCrisp(string text, float scale, float x, float y, Matrix4 pixelOrtho, Color color)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        var printer = GetCrispPrinter(scale);
        // the Ink band applies to every branch, including the non-crisp fallback
        color = CrispInk(color);
        // A NaN pen position cannot be snapped, so it takes the scaled fallback too.
        if (printer == null || float.IsNaN(x) || float.IsNaN(y))
        {
            // Declined scale or unplaced: scaled print through the shared atlas.
            Print(text, Matrix4.CreateScale(scale) * Matrix4.CreateTranslation(x, y, 0f) * pixelOrtho, color, true);
            return;
        }
        // The crisp atlas is already at on-screen size, so only a translation is applied. The pen
        // is snapped to whole pixels so the glyphs land unfiltered.
        printer.Print(text,
            Matrix4.CreateTranslation(SnapPixel(x), SnapPixel(y), 0f) * pixelOrtho, color, true);
    }

    public float GetCrispWidth(string text, float scale)
    {
        var printer = GetCrispPrinter(scale);
        // Falls back to shared-atlas metrics multiplied by scale, matching how the fallback print
        // path draws.
        return printer == null ? GetWidth(text) * scale : printer.GetWidth(text);
    }

    public float GetCrispHeight(string text, float scale)
    {
        var printer = GetCrispPrinter(scale);
        return printer == null ? GetHeight(text) * scale : printer.GetHeight(text);
    }

    private VkUiTextPrinter? GetCrispPrinter(float scale)
    {
        EnsureInit();
        int px = CrispPixelSize(_printer!.PixelSize, scale);
        if (px < CrispMinPx || px > CrispMaxPx)
        {
            return null;
        }
        lock (_crispLock)
        {
            // Every lookup advances the tick, so LastUse values stay strictly ordered for LRU.
            _crispTick++;
            if (_crisp.TryGetValue(px, out var hit))
            {
                hit.LastUse = _crispTick;
                return hit.Printer;
            }
            // Eviction is deferred while a batch is open, because disposing a printer that may
            // still hold queued batched text would lose that text.
            if (_crisp.Count >= CrispBudget && _batchDepth == 0)
            {
                // Evict LRU — never mid-batch.
                int victim = -1;
                long oldest = long.MaxValue;
                foreach (var kvp in _crisp)
                {
                    if (kvp.Value.LastUse < oldest)
                    {
                        oldest = kvp.Value.LastUse;
                        victim = kvp.Key;
                    }
                }
                // Keys are always at least CrispMinPx, so -1 only remains when the cache is empty.
                if (victim >= 0)
                {
                    try { _crisp[victim].Printer.Dispose(); } catch { }
                    _crisp.Remove(victim);
                }
            }
            var p = new VkUiTextPrinter(_ctx, CrispFont(), px) { SnapPen = true };
            var entry = new CrispEntry { Printer = p, LastUse = _crispTick };
            // A printer created mid-batch opens the same number of batch levels as the others, so
            // every EndBatch call balances.
            for (int d = 0; d < _batchDepth; d++)
            {
                p.BeginBatch();
                entry.BatchDepth++;
            }
            _crisp[px] = entry;
            return p;
        }
    }

    private void EnsureInit()
    {
        if (_printer == null) Init();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Disposes the shared printer first, then the crisp ones. Crisp dispose failures are
        // swallowed so every entry is still released.
        _printer?.Dispose();
        _printer = null;
        lock (_crispLock)
        {
            foreach (var entry in _crisp.Values)
            {
                try { entry.Printer.Dispose(); } catch { }
            }
            _crisp.Clear();
        }
    }
}
