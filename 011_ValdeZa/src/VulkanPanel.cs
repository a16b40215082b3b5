/*
 * A WinForms panel that hosts a Vulkan surface. It turns off background erasing so the window does
 * not flicker over rendered frames. Until the first frame it fills the area with a colour, and on
 * request it paints the animated busy overlay instead. SetBusy can be called from any thread: it
 * stores the request and moves ApplyBusy onto the UI thread, which starts or stops a timer that
 * repaints every 50 ms. WndProc also applies the panel's own cursor on WM_SETCURSOR, and arrow
 * keys and Tab are kept as input rather than used for focus navigation.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ValdeZa
{
    internal sealed class VulkanPanel : Panel
    {
        private const int WM_ERASEBKGND = 0x0014;
        private const int WM_SETCURSOR = 0x0020;
        private const int HTCLIENT = 1;

        /// <summary>
        /// Written by any thread, read on the UI thread. _busyShown is what is actually being
        /// painted and is only changed on the UI thread.
        /// </summary>
        private volatile ViewportBusyOverlay.Caption? _busyRequested;
        private ViewportBusyOverlay.Caption? _busyShown;
        private System.Windows.Forms.Timer? _busyTimer;

        [DllImport("user32.dll", EntryPoint = "GetCursor")]
        private static extern IntPtr GetCursor();

        [DllImport("user32.dll", EntryPoint = "SetCursor")]
        private static extern IntPtr SetCursor(IntPtr handle);

        public VulkanPanel()
        {
            // Together with the empty OnPaintBackground and the WM_ERASEBKGND handler, this means
            // Windows never erases the client area between frames.
            SetStyle(ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        }

        protected override void OnPaintBackground(PaintEventArgs e) { }

        public Func<Color>? FillColor { get; set; }

        /// <summary>
        /// While true, OnPaint clears the area with FillColor, or BackColor when FillColor is null.
        /// Once false, OnPaint leaves the surface alone unless the busy overlay is showing.
        /// </summary>
        public volatile bool FillUntilFirstFrame = true;

        private readonly Stopwatch _busyClock = new();

        protected override void OnPaint(PaintEventArgs e)
        {
            // The overlay wins over the plain fill whatever FillUntilFirstFrame says.
            if (_busyShown != null)
            {
                PaintBusy(e);
                return;
            }

            if (!FillUntilFirstFrame)
                return;
            try
            {
                e.Graphics.Clear(FillColor?.Invoke() ?? BackColor);
            }
            catch
            { }
        }

        internal bool IsBusyShown => _busyShown != null;

        internal void SetBusy(ViewportBusyOverlay.Caption? caption)
        {
            // Stored first. If the handle does not exist yet, OnHandleCreated applies the request
            // later.
            _busyRequested = caption;
            if (IsDisposed || !IsHandleCreated)
                return;
            if (InvokeRequired)
            {
                try
                {
                    // BeginInvoke throws when the handle is torn down in between. That throw is
                    // swallowed, and the stored request stays for a later handle.
                    BeginInvoke(new Action(ApplyBusy));
                }
                catch (InvalidOperationException)
                {
                }
                return;
            }
            ApplyBusy();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (_busyRequested != null || _busyShown != null)
                ApplyBusy();
        }

        private void ApplyBusy()
        {
            if (IsDisposed)
                return;

            ViewportBusyOverlay.Caption? target = _busyRequested;
            // Reference comparison: a new Caption with the same text still counts as a change and
            // triggers a repaint.
            if (ReferenceEquals(target, _busyShown))
                return;

            bool wasShown = _busyShown != null;
            _busyShown = target;

            if (target != null)
            {
                // The clock restarts only when going from hidden to shown, so swapping one caption
                // for another keeps the stripes moving without a jump.
                if (!wasShown)
                    _busyClock.Restart();
                if (_busyTimer == null)
                {
                    // Created once, the first time the overlay shows. Later shows only restart it.
                    _busyTimer = new System.Windows.Forms.Timer { Interval = ViewportBusyOverlay.FrameIntervalMs };
                    _busyTimer.Tick += (_, _) =>
                    {
                        if (_busyShown != null)
                            Invalidate();
                    };
                }
                _busyTimer.Start();
                Invalidate();
            }
            else
            {
                // Hiding stops the repaints and zeroes the clock. No Invalidate is called, so the
                // overlay stays on screen until the next paint.
                _busyTimer?.Stop();
                _busyClock.Reset();
            }
        }

        private void PaintBusy(PaintEventArgs e)
        {
            try
            {
                Rectangle bounds = ClientRectangle;
                if (bounds.Width <= 0 || bounds.Height <= 0)
                    return;

                // Drawn off-screen first and copied in one step, so the half-drawn stripes are
                // never visible.
                using var buffer = BufferedGraphicsManager.Current.Allocate(e.Graphics, bounds);
                ViewportBusyOverlay.Paint(buffer.Graphics, bounds, FillColor?.Invoke() ?? BackColor,
                    _busyShown, _busyClock.Elapsed.TotalSeconds);
                buffer.Render(e.Graphics);
            }
            catch
            { }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _busyTimer?.Stop();
                _busyTimer?.Dispose();
                _busyTimer = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Tab and the arrow keys, even with modifiers held, reach the panel's key handlers instead
        /// of moving focus.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            if (keyData == Keys.Tab)
                return true;
            Keys key = keyData & Keys.KeyCode;
            if (key == Keys.Left || key == Keys.Right || key == Keys.Up || key == Keys.Down)
                return true;
            return base.IsInputKey(keyData);
        }

        /// <summary>
        /// Handles only WM_SETCURSOR for this window's own client area, where the low word of
        /// LParam is the hit-test code. It also requires a Cursor to be set; otherwise default
        /// processing runs.
        /// </summary>
        private bool TrySetOwnCursor(ref Message m)
        {
            if (m.WParam != Handle)
                return false;
            if ((m.LParam.ToInt64() & 0xFFFF) != HTCLIENT)
                return false;
            Cursor? own = Cursor;
            if (own == null)
                return false;
            // SetCursor is called only when the cursor really differs. The result of 1 stops the
            // default handler from resetting it.
            if (GetCursor() != own.Handle)
                SetCursor(own.Handle);
            Cursor.Current = own;
            m.Result = 1;
            return true;
        }

        protected override void WndProc(ref Message m)
        {
            // Reports the background as already erased, so Windows paints nothing under the Vulkan
            // output.
            if (m.Msg == WM_ERASEBKGND)
            {
                m.Result = 1;
                return;
            }

            if (m.Msg == WM_SETCURSOR && TrySetOwnCursor(ref m))
                return;

            base.WndProc(ref m);
        }
    }
}
