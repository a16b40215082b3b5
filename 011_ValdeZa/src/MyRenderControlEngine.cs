/*
 * Binds a WinForms VulkanPanel to an OpenGLControl render tree and draws that tree into a per-Key
 * Vulkan swapchain. The constructor builds the panel and wires its WinForms events. HandleCreated
 * runs the load step, which snapshots the HWND, resolves the render state manager and registers
 * the surface. Mouse, keyboard and drag events are filtered and forwarded to BaseControl, with a
 * mouse hook taking over pointer moves during a press gesture. Render draws a frame, queueing
 * frames requested during another frame on the same thread, and skips hidden or unchanged panels.
 * The volatile handle snapshot lets a non-UI render thread size and draw without touching the
 * control.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using TorveRia.Common.Interfaces.Graphics;
using ValdeZa.Vulkan;
using ValdeZa.Vulkan.VkBackend;
using Prism.Ioc;
using Application = System.Windows.Application;
using Control = System.Windows.Forms.Control;
using MouseEventArgs = System.Windows.Forms.MouseEventArgs;
using KeyEventArgs = System.Windows.Forms.KeyEventArgs;

namespace ValdeZa
{
    /// <summary>
    /// Each instance is identified by Key, which names its render surface and swapchain in the
    /// Vulkan context and swapchain manager.
    /// </summary>
    public class MyRenderControlEngine : IRenderControl, IDisposable
    {
        #region Fields & Properties

        private readonly NLog.Logger _logger;

        /// <summary>
        /// Render returns at once while this is false; DisposeDeferred clears it so no further
        /// frames are drawn.
        /// </summary>
        public bool Enable { get; set; } = true;

        /// <summary>
        /// Resolved in the load handler, so it is null until the host handle exists or EnsureLoaded
        /// has run; RenderVulkanFrame casts it to VkRenderStateManager to bind the active frame.
        /// </summary>
        private IRenderStateManager _rsm;

        #region WinAPI (focus interop — точечный pull)

        /// <summary>
        /// Returns the HWND with keyboard focus for the calling thread's message queue, or zero
        /// when none.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetFocus();

        [DllImport("user32.dll")]
        private static extern IntPtr SetFocus(IntPtr hWnd);

        /// <summary>
        /// True when hWnd is a child or deeper descendant of hWndParent.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool IsChild(IntPtr hWndParent, IntPtr hWnd);

        /// <summary>
        /// Client coordinates always start at 0,0, so Right and Bottom carry the width and height.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);

        /// <summary>
        /// Checks the visible style of the window and of every ancestor.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        /// <summary>
        /// Used on the root window to detect a minimized top-level window.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr hWnd, uint gaFlags);

        /// <summary>
        /// The GA_ROOT flag: GetAncestor walks the parent chain up to the top-level window.
        /// </summary>
        private const uint GaRoot = 2u;

        /// <summary>
        /// Field order matches the Win32 RECT layout of four 32-bit integers, which sequential
        /// struct layout keeps for the out parameter.
        /// </summary>
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        #endregion

        public string Key { get; }

        /// <summary>
        /// Zero before the handle exists, after HandleDestroyed and after the CPU side is released.
        /// </summary>
        public IntPtr HostWindowHandle => _snapHandle;

        public OpenGLControl BaseControl { get; }

        /// <summary>
        /// Created with WM_PAINT suppressed and disposed together with the host in ReleaseCpuSide.
        /// </summary>
        public MyGLControl GLControl { get; }

        /// <summary>
        /// The VulkanPanel whose HWND becomes the swapchain surface and whose events feed
        /// BaseControl.
        /// </summary>
        public System.Windows.Forms.Control HostControl { get; }

        public string Name { get; set; }

        /// <summary>
        /// When set, WantsUiTickFrame returns true on every tick regardless of size or visibility.
        /// </summary>
        public bool IsUiPanel { get; set; }

        /// <summary>
        /// Set by the load handler; gates Render, SizeChanged handling and EnsureLoaded.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Resolved from the container in the constructor; the swapchain manager is taken from it
        /// lazily.
        /// </summary>
        private VkContext _vkContext;
        private VkSwapchainManager _swapchainManager;
        /// <summary>
        /// Takes over pointer tracking after a press; its move and up events go through
        /// DispatchMouseEventHook.
        /// </summary>
        private readonly MouseHookOpenglControl _mouseHookOpengl;
        private readonly VulkanPanel _panel;

        // Per-phase timings of the last frame, in milliseconds.
        public readonly Dictionary<string, double> LastSubTimings = new Dictionary<string, double>();

        /// <summary>
        /// Set after the first diagnostic size log, so the log is written once per engine.
        /// </summary>
        private bool _vkDiagLogged;

        /// <summary>
        /// Lets the UI-thread path log once more when the first log saw a zero size and a positive
        /// size appears later.
        /// </summary>
        private bool _vkDiagSizeValid;

        /// <summary>
        /// Нативный HWND рабочей области панели, снимок на UI-потоке. Рендер-поток не
        /// обращается к Control.Handle, а читает этот снимок. HandleDestroyed сбрасывает в Zero.
        /// </summary>
        private volatile IntPtr _snapHandle;
        /// <summary>
        /// Captured at construction, so the engine must be built on the UI thread for
        /// RenderVulkanFrame to tell the UI thread from a render thread.
        /// </summary>
        private readonly int _uiThreadId = Environment.CurrentManagedThreadId;

        /// <summary>
        /// Size passed to the last EnsureSwapchain; -1 until then, so the first WantsUiTickFrame
        /// call always sees a size change.
        /// </summary>
        private volatile int _lastFrameWidth = -1;
        private volatile int _lastFrameHeight = -1;

        /// <summary>
        /// True from MouseDown until a MouseUp, a hook up, capture loss or an orphaned-gesture
        /// close.
        /// </summary>
        private bool _gesturePressed;
        /// <summary>
        /// Set when the hook already sent the MouseUp, so the WinForms MouseUp does not send a
        /// second one.
        /// </summary>
        private bool _gestureUpDispatched;
        /// <summary>
        /// Last sampled MouseHook.EventCount; a later count that differs means the hook delivered
        /// events in between.
        /// </summary>
        private long _lastSeenHookEvents;
        /// <summary>
        /// Button and last client point of the current press, used to synthesize the up when a
        /// gesture is orphaned.
        /// </summary>
        private MouseButtons _gestureButton;
        private System.Drawing.Point _gestureLastPoint;

        /// <summary>
        /// Current hidden state, so NoteHiddenSkip acts only on transitions.
        /// </summary>
        private bool _hiddenSkipping;
        /// <summary>
        /// Stopwatch timestamp at which the panel became hidden; NotifyHiddenTick measures hidden
        /// time from it.
        /// </summary>
        private long _hiddenSinceTicks;
        /// <summary>
        /// True once a frame completed at the current size since the panel was last hidden; enables
        /// the held-frame shortcut.
        /// </summary>
        private bool _heldFrameValid;
        /// <summary>
        /// Makes ReleaseCpuSide run its body once even when both Dispose and DisposeDeferred are
        /// called.
        /// </summary>
        private bool _cpuReleased;
        #endregion Fields & Properties

        /// <summary>
        /// The first read by any engine pulls the themed color and subscribes to theme changes; an
        /// explicit override set through the setter takes precedence over the theme.
        /// </summary>
        public Color ClearColor
        {
            get
            {
                if (!_themeHooked)
                {
                    _themeHooked = true;
                    RefreshThemedClearColor();
                    TorveRia.Common.Theming.LsThemeColors.ThemeChanged += RefreshThemedClearColor;
                }
                return _clearColorOverride ?? _themedClearColor;
            }
            set => _clearColorOverride = value;
        }

        /// <summary>
        /// Static, so the theme subscription is made once for all engines rather than per instance.
        /// </summary>
        private static bool _themeHooked;

        private static Color _themedClearColor = Color.FromArgb(25, 25, 25);

        private Color? _clearColorOverride;

        /// <summary>
        /// Reads the engineBackground role, passing the same dark gray as the field's initial value
        /// as the fallback argument.
        /// </summary>
        private static void RefreshThemedClearColor()
        {
            _themedClearColor = TorveRia.Common.Theming.LsThemeColors.Current.Role("engineBackground", Color.FromArgb(25, 25, 25));
        }

        /// <summary>
        /// True when the panel needs a frame on the UI tick: UI panels always, other panels
        /// when their visible client size changed or the first-frame fill is still pending.
        /// </summary>
        public bool WantsUiTickFrame()
        {
            // UI panels skip the size and visibility checks below entirely.
            if (IsUiPanel)
            {
                return true;
            }
            // The volatile snapshot is read once so every check below uses the same handle even if
            // HandleDestroyed resets the field meanwhile.
            IntPtr handle = _snapHandle;
            if (handle == IntPtr.Zero
                || !TryGetHwndClientSize(handle, out int width, out int height)
                || width <= 0
                || height <= 0)
            {
                return false;
            }
            // Example: the last frame was 800x600 and the client is now 800x601, so sizeChanged is
            // true and a frame is wanted if the window is shown.
            bool sizeChanged = width != _lastFrameWidth || height != _lastFrameHeight;
            bool fillPending = _panel != null && _panel.FillUntilFirstFrame;
            // A hidden or minimized panel never asks for a tick frame, even when its size changed.
            return (sizeChanged || fillPending) && IsHwndShown(handle);
        }

        /// <summary>
        /// Order matters: the focus interop is installed once per process, the Vulkan context is
        /// resolved before any load can register a surface, and the engine joins
        /// MyGLControlEngineStore only after all handlers are wired.
        /// </summary>
        public MyRenderControlEngine(OpenGLControl baseControl, NLog.Logger logger, string key)
        {
            InstallWpfFocusInterop();
            
            _logger = logger;
            _logger.Info($@"MyRenderControlEngine BaseControl: {baseControl.GetType()}");
            BaseControl = baseControl;
            
            _vkContext              = Prism.Ioc.ContainerLocator.Container.Resolve<VkContext>();
            Key                     = key;
            
            // The hook's move and up events are detached again in ReleaseCpuSide.
            _mouseHookOpengl                =  new MouseHookOpenglControl();
            _mouseHookOpengl.OnMouseMove    += MouseHookOpenglOnOnMouseMove;
            _mouseHookOpengl.OnMouseUp      += MouseHookOpenglOnOnMouseUp;

            var panel = new VulkanPanel()
            {
                TabStop         = true,
                BackColor       = System.Drawing.Color.Black,
                Dock            = DockStyle.Fill
            };
            // The panel's blank fill follows the current clear color.
            panel.FillColor = () => ClearColor;
            _panel = panel;
            // A busy overlay already active for this key is shown on the new panel at once.
            if (ViewportBusyOverlay.AppliesTo(key))
            {
                panel.SetBusy(ViewportBusyOverlay.Current);
            }
            HostControl = panel;

            // Paint is suppressed from construction so WinForms does not repaint this control on
            // the CPU.
            GLControl = new MyGLControl { SuppressPaint = true };

            HostControl.AllowDrop = true;
            HostControl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            HostControl.Location = new System.Drawing.Point(2, 1);
            HostControl.Margin = new Padding(0);
            HostControl.Name = "glControl_Layers_Panel";
            // With Dock set to Fill, the parent's layout replaces this location and size once the
            // panel is parented.
            HostControl.Size = new System.Drawing.Size(10000, 10000);
            HostControl.TabIndex = 0;
            // Handle creation, including a recreated handle, reruns the load step and so refreshes
            // the handle snapshot and surface registration.
            HostControl.HandleCreated += glControl_Layers_Panel_Load;
            // Zeroes the snapshot and queues swapchain destruction whenever the HWND goes away.
            HostControl.HandleDestroyed += HostControl_HandleDestroyed;
            HostControl.SizeChanged += glControl_Layers_Panel_SizeChanged;
            HostControl.MouseMove += GLControl_MouseMove;
            HostControl.MouseDown += GLControl_MouseDown;
            HostControl.MouseUp += GLControl_MouseUp;
            HostControl.MouseCaptureChanged += GLControl_MouseCaptureChanged;
            HostControl.MouseWheel += GLControl_MouseWheel;
            HostControl.MouseClick += GLControl_MouseClick;
            HostControl.MouseDoubleClick += GLControl_MouseDoubleClick;
            HostControl.MouseEnter += GLControlOnMouseEnter;
            HostControl.MouseLeave += GLControl_MouseLeave;
            HostControl.KeyDown += GLControl_KeyDown;
            HostControl.KeyUp += GLControl_KeyUp;
            HostControl.LostFocus += GLControl_LostFocus;

            HostControl.DragEnter += GLControl_DragEnter;
            HostControl.DragDrop += GLControl_DragDrop;
            HostControl.DragLeave += GLControl_DragLeave;
            HostControl.DragOver += GLControl_DragOver;
            HostControl.QueryContinueDrag += GLControl_QueryContinueDrag;

            // Registration makes this host visible to ClearRenderHostActiveControl when focus is
            // pulled to a WPF window.
            MyGLControlEngineStore.Add(this);
        }

        #region Win32 focus interop (точечный pull вместо pull-all)

        /// <summary>
        /// Подписка на PreviewMouseDown для всех окон через класс-хэндлер — единожды на процесс.
        /// </summary>
        private static bool _wpfFocusInteropInstalled;

        /// <summary>
        /// Registers a class handler for every WPF Window, guarded by a static flag so repeated
        /// engine construction adds it only once.
        /// </summary>
        private static void InstallWpfFocusInterop()
        {
            if (_wpfFocusInteropInstalled)
            {
                return;
            }
            _wpfFocusInteropInstalled = true;
            System.Windows.EventManager.RegisterClassHandler(typeof(System.Windows.Window),
                System.Windows.UIElement.PreviewMouseDownEvent,
                new System.Windows.Input.MouseButtonEventHandler(OnAnyWindowPreviewMouseDown));
        }

        /// <summary>
        /// Клик в окне: фокус возвращается окну, только если текущий Win32-фокус у дочернего окна этого окна.
        /// </summary>
        private static void OnAnyWindowPreviewMouseDown(object sender,
            System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!(sender is System.Windows.Window window))
            {
                return;
            }
            // A window without an HWND yet cannot hold or receive Win32 focus, so the click is
            // ignored.
            var windowHwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            if (windowHwnd == IntPtr.Zero)
            {
                return;
            }
            // Клик внутри выпадашки (ComboBox/меню): фокус не трогаем.
            if (IsWithinPopupOwner(e.OriginalSource as System.Windows.DependencyObject))
            {
                return;
            }
            // Example: a render panel inside this window holds Win32 focus and the user clicks WPF
            // content of the same window; GetFocus returns the panel's HWND, IsChild is true, and
            // focus moves to the top-level window. Focus in another window is left alone.
            var currentFocus = GetFocus();
            if (currentFocus != IntPtr.Zero
                && currentFocus != windowHwnd
                && IsChild(windowHwnd, currentFocus))
            {
                PullWin32FocusToWindow(windowHwnd);
            }
        }

        /// <summary>
        /// Цепочка визуальных/логических родителей содержит ComboBox, MenuItem или MenuBase?
        /// </summary>
        private static bool IsWithinPopupOwner(System.Windows.DependencyObject d)
        {
            // Returns false for a null start and when the walk reaches a root without meeting a
            // ComboBox, MenuItem or MenuBase.
            while (d != null)
            {
                if (d is System.Windows.Controls.ComboBox
                    || d is System.Windows.Controls.MenuItem
                    || d is System.Windows.Controls.Primitives.MenuBase)
                {
                    return true;
                }
                // The visual parent is used for Visual and Visual3D nodes; the logical parent is
                // the fallback for other nodes and where no visual parent exists, such as the root
                // of popup content.
                System.Windows.DependencyObject up =
                    d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D
                        ? System.Windows.Media.VisualTreeHelper.GetParent(d)
                        : null;
                if (up == null)
                {
                    up = System.Windows.LogicalTreeHelper.GetParent(d);
                }
                d = up;
            }
            return false;
        }

        /// <summary>
        /// Pull keyboard focus to a given Win32 window; releases the WinForms ActiveControl of every
        /// render host first. Returns true when the window holds the focus afterwards.
        /// </summary>
        public static bool PullWin32FocusToWindow(IntPtr windowHwnd)
        {
            if (windowHwnd == IntPtr.Zero)
            {
                return false;
            }
            // Done before SetFocus so no WinForms container still names a render host as its
            // ActiveControl when focus moves to the window.
            ClearRenderHostActiveControl();
            SetFocus(windowHwnd);
            // Success is checked by reading the focus back rather than trusting SetFocus's return
            // value.
            return GetFocus() == windowHwnd;
        }

        /// <summary>
        /// Clear the container ActiveControl chain for every registered render host.
        /// </summary>
        private static void ClearRenderHostActiveControl()
        {
            foreach (var engine in MyGLControlEngineStore.Engines)
            {
                // Null entries in the store are tolerated; ReleaseActiveControl returns at once
                // for null.
                ReleaseActiveControl(engine?.HostControl);
            }
        }

        /// <summary>
        /// Makes every container up the parent chain stop regarding the given control as active.
        /// </summary>
        public static void ReleaseActiveControl(System.Windows.Forms.Control control)
        {
            if (control == null)
            {
                return;
            }
            try
            {
                // Example: panel inside a UserControl inside a Form. At the panel, the
                // UserControl's ActiveControl is the panel and is cleared; at the UserControl, the
                // Form's ActiveControl is the UserControl and is cleared. Exceptions from any step
                // are swallowed.
                for (Control c = control; c != null; c = c.Parent)
                {
                    var container = c.Parent as ContainerControl;
                    if (container != null
                        && container.ActiveControl == c)
                    {
                        container.ActiveControl = null;
                    }
                }
            }
            catch
            {
                // Best-effort
            }
        }

        #endregion

        /// <summary>
        /// Makes the load step run without waiting for HandleCreated.
        /// </summary>
        public void EnsureLoaded()
        {
            if(_loaded == true) return;
            
            // If this creates the handle, HandleCreated runs the load step and sets _loaded, so
            // the direct call below is skipped.
            HostControl.CreateControl();
            if (_loaded == false)
            {
                // When no handle was created, the load step still runs, with a zero handle
                // snapshot, and RegisterVulkanSurface returns without registering.
                glControl_Layers_Panel_Load(HostControl, EventArgs.Empty);
            }
        }
        
        private void glControl_Layers_Panel_Load(object sender, EventArgs e)
        {
            // The snapshot is taken here on the UI thread so a render thread can use the handle
            // without reading Control.Handle.
            _snapHandle = HostControl.IsHandleCreated ? HostControl.Handle : IntPtr.Zero;
            _rsm = Prism.Ioc.ContainerLocator.Container.Resolve<IRenderStateManager>();
            RegisterVulkanSurface();
            // Seed the control size from the host.
            if (BaseControl != null)
            {
                // Uses the outer Width and Height; RenderVulkanFrame later replaces this with the
                // client size it draws at.
                BaseControl.Size = new OpenTK.Mathematics.Vector3d(HostControl.Width, HostControl.Height, 0);
            }
            // Set after surface registration so SizeChanged does not re-register before the first
            // registration.
            _loaded = true;
            _logger.Info("MyRenderControlEngine.Load: Key='{Key}', Size={W}x{H}, ClientSize={CW}x{CH}, Handle={Handle}",
                Key, HostControl.Width, HostControl.Height, HostControl.ClientSize.Width, HostControl.ClientSize.Height,
                HostControl.IsHandleCreated ? HostControl.Handle : IntPtr.Zero);
        }
        
        private void HostControl_HandleDestroyed(object sender, EventArgs e)
        {
            // Zeroed first so a render thread reading the snapshot stops drawing into the dying
            // window.
            _snapHandle = IntPtr.Zero;
            // The swapchain is destroyed through the manager's deferral queue.
            var mgr = _swapchainManager ?? _vkContext?.SwapchainManager;
            mgr?.DeferDestroySwapchain(Key);
        }

        private void glControl_Layers_Panel_SizeChanged(object sender, EventArgs e)
        {
            // Size events during construction and layout, before load, are ignored; the load step
            // registers the surface with the size current at that time.
            if(_loaded == false) return;
            // Re-registers the surface with the new client size; the swapchain itself is resized
            // by EnsureSwapchain on the next frame.
            RegisterVulkanSurface();
            if (BaseControl != null)
            {
                BaseControl.Size = new OpenTK.Mathematics.Vector3d(HostControl.Width, HostControl.Height, 0);
            }
            _logger.Debug("MyRenderControlEngine.SizeChanged: Key='{Key}', Size={W}x{H}", Key, HostControl.Width, HostControl.Height);
        }


        private void GLControl_MouseMove(object sender, MouseEventArgs e)
        {
            // A move that ViewportGestureFilter treats as an orphaned gesture, while no button is
            // physically down, closes the gesture with a synthesized up instead of being
            // dispatched.
            if (ViewportGestureFilter.ShouldCloseOrphanedGesture(
                    e.Button, _gesturePressed, _mouseHookOpengl.Started)
                && Control.MouseButtons == MouseButtons.None)
            {
                CloseOrphanedGesture();
                return;
            }
            // While the mouse hook delivers events, moves go through the hook only.
            long hookEvents = MouseHook.EventCount;
            bool hookAlive = _mouseHookOpengl.Started && hookEvents != _lastSeenHookEvents;
            _lastSeenHookEvents = hookEvents;
            if (hookAlive)
            {
                return;
            }
            if (ViewportGestureFilter.ShouldDropMove(
                    e.Button, _gesturePressed, _mouseHookOpengl.Started))
            {
                return;
            }
            // Only moves with a button down update the point used to synthesize an orphaned
            // gesture's up.
            if (e.Button != MouseButtons.None)
            {
                _gestureLastPoint = new System.Drawing.Point(e.X, e.Y);
            }
            DispatchMouseEvent(e, MouseEventType.MouseMove);
        }

        /// <summary>
        /// Ends a gesture whose button-up never arrived: the button and point are read before the
        /// state reset, the hook is stopped and capture released, and a MouseUp with click count 1
        /// and zero delta is dispatched at the last known point.
        /// </summary>
        private void CloseOrphanedGesture()
        {
            MouseButtons releasedButton = _gestureButton;
            System.Drawing.Point releasePoint = _gestureLastPoint;
            _gesturePressed = false;
            _gestureUpDispatched = false;
            _gestureButton = MouseButtons.None;
            _mouseHookOpengl.Stop();
            SetCapture(false);
            // No button was recorded, so there is nothing to release and no up is sent.
            if (releasedButton == MouseButtons.None)
            {
                return;
            }
            DispatchMouseEvent(new MouseEventArgs(releasedButton, 1, releasePoint.X, releasePoint.Y, 0),
                MouseEventType.MouseUp);
            EndHoverIfCursorLeft();
        }
        
        private void GLControl_MouseDown(object sender, MouseEventArgs e)
        {
            // Focus is taken on press so the panel receives the key events of the gesture.
            if (HostControl.Focused == false)
            {
                HostControl.Focus();
            }
            // Only left and middle presses capture the mouse; other buttons rely on the hook or on
            // the panel's own events.
            if (e.Button == MouseButtons.Left || e.Button == MouseButtons.Middle)
            {
                SetCapture(true);
            }

            // Gesture state is set before dispatch so handlers reached through DispatchMouseEvent
            // already see a pressed gesture.
            _gesturePressed = true;
            _gestureUpDispatched = false;
            _gestureButton = e.Button;
            _gestureLastPoint = new System.Drawing.Point(e.X, e.Y);
            // The hook's start event and the cursor position are taken before dispatch, so the
            // hook starts from the state at the moment of the press.
            MyOpenglMouseEvent ev = Convert(e);
            System.Drawing.Point lastHook = MouseHook.GetMousePosition();

            // BeginPress and ConsumeSkip bracket the dispatch; a handler reached through it can
            // ask for this gesture to run without the hook.
            ViewportGestureHookPolicy.BeginPress();
            DispatchMouseEvent(e, MouseEventType.MouseDown);
            if (ViewportGestureHookPolicy.ConsumeSkip())
            {
                // The gesture is not tracked by the hook.
                _mouseHookOpengl.Stop();
                return;
            }
            // The converter maps the hook's screen points to host client coordinates.
            _mouseHookOpengl.Start(BaseControl, ev, lastHook, screenPoint => HookScreenToClient(screenPoint));
            // Re-sampled so hook events counted before this press do not make the hook look alive
            // on the first WinForms move.
            _lastSeenHookEvents = MouseHook.EventCount;
        }

        private void GLControl_MouseUp(object sender, MouseEventArgs e)
        {
            // An up is dispatched only for a press still pending here; if the hook already sent
            // the up, it cleared _gesturePressed and this up is dropped. Capture is released
            // either way.
            bool dispatchUp = _gesturePressed && !_gestureUpDispatched;
            _gesturePressed = false;
            _gestureUpDispatched = false;
            SetCapture(false);
            if (!dispatchUp)
            {
                return;
            }
            _mouseHookOpengl.Stop();
            DispatchMouseEvent(e, MouseEventType.MouseUp);
            EndHoverIfCursorLeft();
        }

        private System.Drawing.Point HookScreenToClient(System.Drawing.Point screen)
        {
            return HostControl.PointToClient(screen);
        }

        private void GLControl_MouseCaptureChanged(object sender, EventArgs e)
        {
            // Losing capture ends the press flag without dispatching an up; _gestureButton keeps
            // its value until the next press or orphan close.
            if (!HostControl.Capture)
            {
                _gesturePressed = false;
            }
        }

        /// <summary>
        /// Захват мыши панелью на время жеста.
        /// </summary>
        private void SetCapture(bool capture)
        {
            // Capture is touched only on a live, handle-backed host; any exception is swallowed.
            try
            {
                Control host = HostControl;
                if (host is { IsDisposed: false, IsHandleCreated: true })
                {
                    HostControl.Capture = capture;
                }
            }
            catch
            {
                // Best-effort
            }
        }

        private void GLControl_MouseWheel(object sender, MouseEventArgs e)
        {
            DispatchMouseEvent(e, MouseEventType.MouseWheel);
        }

        private void GLControl_MouseClick(object sender, MouseEventArgs e)
        {
        }
        

        private void GLControl_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            DispatchMouseEvent(e, MouseEventType.MouseDoubleClick);
        }

        private void GLControlOnMouseEnter(object sender, EventArgs e)
        {
            if (BaseControl != null)
            {
                BaseControl.IsMouseOver = true;
            }
        }

        private void GLControl_MouseLeave(object sender, EventArgs e)
        {
            // Hover stays while a gesture is in progress or the mouse hook is running.
            if (_gesturePressed
                || _mouseHookOpengl.Started
                )
            {
                return;
            }

            if (BaseControl != null)
            {
                ResetIsMouseOver(BaseControl);
            }
        }

        /// <summary>
        /// Clears hover depth-first on the control and every nested OpenGLControl.
        /// </summary>
        private void ResetIsMouseOver(OpenGLControl ctrl)
        {
            ctrl.IsMouseOver = false;
            foreach (OpenGLControl subCtrl in ctrl.Controls.OfType<OpenGLControl>())
            {
                ResetIsMouseOver(subCtrl);
            }
        }
        
        private void MouseHookOpenglOnOnMouseMove(object sender, MyOpenglMouseEvent e)
        {
            // Hook locations are truncated to whole pixels for the point stored for an orphaned
            // gesture.
            if (e.Button != MouseButtons.None)
            {
                _gestureLastPoint = new System.Drawing.Point((int)e.Location.X, (int)e.Location.Y);
            }
            DispatchMouseEventHook(e, MouseEventType.MouseMove);
        }

        private void MouseHookOpenglOnOnMouseUp(object sender, MyOpenglMouseEvent e)
        {
            // Marked before dispatch so the WinForms MouseUp that follows is not dispatched again.
            _gestureUpDispatched = true;
            _gesturePressed = false;
            DispatchMouseEventHook(e, MouseEventType.MouseUp);
            EndHoverIfCursorLeft();
        }

        /// <summary>
        /// Resets hover when the cursor is no longer over the host after a gesture ends.
        /// </summary>
        private void EndHoverIfCursorLeft()
        {
            // Hover is cleared only when the cursor ended outside the host; an up inside the panel
            // keeps it.
            if (!IsCursorOverHost()
                && BaseControl != null)
            {
                ResetIsMouseOver(BaseControl);
            }
        }

        private bool IsCursorOverHost()
        {
            // A disposed or handle-less host counts as not under the cursor; so does any failure
            // converting the point.
            if (HostControl == null
                || HostControl.IsDisposed
                || !HostControl.IsHandleCreated)
            {
                return false;
            }
            try
            {
                // Control.MousePosition is in screen coordinates and is converted to client
                // coordinates before the bounds test.
                return HostControl.ClientRectangle.Contains(
                    HostControl.PointToClient(Control.MousePosition));
            }
            catch
            {
                return false;
            }
        }

        #region Dispatch winform events to OpenGLControl

        private void DispatchMouseEvent(MouseEventArgs winFormsArgs, MouseEventType type)
        {
            // Pointer input reaches BaseControl only while the application status is None.
            if(Prism.Ioc.ContainerLocator.Container.Resolve<IApplicationStatusService>().Status != ApplicationStatus.None) 
                return;
            if (BaseControl == null)
            {
                return;
            }
            var loc = new OpenTK.Mathematics.Vector3d(winFormsArgs.X, winFormsArgs.Y, 0.0);
            var ev = Convert(winFormsArgs);
            // The last argument is false for WinForms events and true for hook events in
            // DispatchMouseEventHook.
            BaseControl.DispatchEvent(loc, ev, type, false); 
        }
        
        private void DispatchMouseEventHook(MyOpenglMouseEvent e, MouseEventType type)
        {
            if(Prism.Ioc.ContainerLocator.Container.Resolve<IApplicationStatusService>().Status != ApplicationStatus.None) 
                return;
            if (BaseControl == null)
            {
                return;
            }
            // Hook events already carry their own location, so no new location vector is built
            // here.
            BaseControl.DispatchEvent(e.Location, e, type, true);
        }

        /// <summary>
        /// When it returns true, the engine's Ctrl+Z/Y handling is skipped (a text field has focus).
        /// </summary>
        public static Func<bool>? TextInputActive { get; set; }

        /// <summary>
        /// When set, the engine's Ctrl+Z/Y handling is skipped.
        /// </summary>
        public static bool TextFieldOverViewOpen { get; set; }

        private void GLControl_KeyDown(object sender, KeyEventArgs e)
        {
            if (Prism.Ioc.ContainerLocator.Container.Resolve<IApplicationStatusService>().Status != ApplicationStatus.None)
                return;
            if (BaseControl == null)
            {
                return;
            }

            // While a text field has focus, Ctrl+Z and Ctrl+Y are suppressed, but the key is still
            // forwarded to BaseControl below.
            bool textFieldFocused = (TextInputActive?.Invoke() ?? false) || TextFieldOverViewOpen;
            var effectiveKey = textFieldFocused ? Keys.None : e.KeyCode;
            // Modifiers are read from WPF keyboard state, not from e.Modifiers: Ctrl+Y redoes,
            // Ctrl+Z undoes, and Ctrl+Shift+Z also redoes.
            if (effectiveKey == Keys.Y)
            {
                if (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl))
                {
                    TorveRia.Common.GlobalCommands.Redo();
                }
            }
            else if (effectiveKey == Keys.Z)
            {
                if (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl))
                {
                    if (!System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift) && !System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift))
                    {
                        TorveRia.Common.GlobalCommands.Undo();
                    }
                    else
                    {
                        TorveRia.Common.GlobalCommands.Redo();
                    }
                }
            }

            // The WinForms virtual key is turned into a WPF Key so BaseControl receives a WPF key
            // event.
            System.Windows.Input.Key key = System.Windows.Input.KeyInterop.KeyFromVirtualKey((int)e.KeyCode);

            // Without an active input source, the main window's presentation source is used; both
            // may be null.
            var s = System.Windows.Input.Keyboard.PrimaryDevice?.ActiveSource;
            if(s == null)
            {
                s = System.Windows.PresentationSource.FromVisual(Application.Current?.MainWindow);
            }

            // The event carries timestamp 0 and is marked as KeyDown so routed-event checks see
            // the right event.
            System.Windows.Input.KeyEventArgs keyEvent = new System.Windows.Input.KeyEventArgs(System.Windows.Input.Keyboard.PrimaryDevice, s, 0, key) {RoutedEvent = System.Windows.Input.Keyboard.KeyDownEvent};
            
            BaseControl.OnKeyDown(BaseControl, keyEvent);
        }
        
        private void GLControl_KeyUp(object sender, KeyEventArgs e)
        {
            // Only the status check runs; key-up is not forwarded to BaseControl.
            if (Prism.Ioc.ContainerLocator.Container.Resolve<IApplicationStatusService>().Status != ApplicationStatus.None) return;
        }
        
        private void GLControl_LostFocus(object sender, EventArgs e)
        {
            BaseControl?.OnLostFocus(BaseControl, e);
        }

        /// <summary>
        /// Hook for drags between viewports inside the application.
        /// </summary>
        public static IInternalDragHook? InternalDrag { get; set; }

        /// <summary>
        /// Lets the internal drag hook handle this drag. Returns true when the hook
        /// answered, in which case the event is not routed further.
        /// </summary>
        private bool TryInternalDragOver(DragEventArgs e)
        {
            // The static hook is read once so a concurrent reassignment cannot change it between
            // the checks and the call.
            var hook = InternalDrag;
            if (hook == null || HostControl == null || !HostControl.IsHandleCreated)
            {
                return false;
            }
            bool? consumed;
            try
            {
                // The hook gives three answers: null means it is not involved and routing
                // continues, true accepts the drag and false rejects it; a thrown exception is
                // logged and treated as null.
                consumed = hook.TryDragOver(HostControl.Handle);
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "InternalDrag.TryDragOver failed");
                return false;
            }
            if (consumed == null)
            {
                return false;
            }
            // Example: the hook accepts but AllowedEffect has only Move, so the effect becomes
            // None while the event still counts as handled.
            e.Effect = consumed.Value && (e.AllowedEffect & DragDropEffects.Copy) != 0
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            return true;
        }

        /// <summary>
        /// Hook for files dropped from outside the application.
        /// </summary>
        public static IExternalFileDropHook? ExternalFileDrop { get; set; }

        /// <summary>
        /// Returns null when no external hook is set, the data is absent or not a file list, or
        /// reading it throws; so a non-null result also means ExternalFileDrop was set.
        /// </summary>
        private static string[] DraggedFiles(DragEventArgs e)
        {
            try
            {
                if (ExternalFileDrop == null
                    || e?.Data == null)
                {
                    return null;
                }
                if (!e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    return null;
                }
                return e.Data.GetData(DataFormats.FileDrop) as string[];
            }
            catch
            {
                return null;
            }
        }

        private static bool TryExternalDragOver(DragEventArgs e)
        {
            var files = DraggedFiles(e);
            if (files == null)
            {
                return false;
            }
            // A file list the hook refuses falls through to the normal routing.
            if (!ExternalFileDrop.TryDragOver(files))
            {
                return false;
            }
            e.Effect = DragDropEffects.Copy;
            return true;
        }

        private void GLControl_DragEnter(object sender, DragEventArgs e)
        {
            // The internal hook is tried first, then the external file hook; BaseControl gets the
            // event only when neither handles it and the application status is None.
            if (TryInternalDragOver(e))
            {
                return;
            }
            if (TryExternalDragOver(e))
            {
                return;
            }
            if (Prism.Ioc.ContainerLocator.Container.Resolve<IApplicationStatusService>().Status != ApplicationStatus.None)
                return;
            BaseControl?.OnDragEnter(BaseControl, e);
        }

        private void GLControl_DragOver(object sender, DragEventArgs e)
        {
            if (TryInternalDragOver(e))
            {
                return;
            }
            if (TryExternalDragOver(e))
            {
                return;
            }
            if (Prism.Ioc.ContainerLocator.Container.Resolve<IApplicationStatusService>().Status != ApplicationStatus.None)
                return;

            // DragEventArgs carries screen coordinates, so they are mapped to the host's client
            // area for BaseControl.
            Point pt = HostControl.PointToClient(new Point(e.X, e.Y));

            BaseControl?.OnDragOver(BaseControl, e, pt);
        }

        private void GLControl_DragDrop(object sender, DragEventArgs e)
        {
            var hook = InternalDrag;
            if (hook != null
                && HostControl != null
                && HostControl.IsHandleCreated)
            {
                bool? consumed = null;
                try
                {
                    // TryDragOver is asked again before dropping; only an accepting answer
                    // followed by a successful TryDrop yields Copy.
                    consumed = hook.TryDragOver(HostControl.Handle);
                    if (consumed == true && hook.TryDrop(HostControl.Handle))
                    {
                        e.Effect = DragDropEffects.Copy;
                        return;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "InternalDrag.TryDrop failed");
                }
                // The hook answered: the drop is not routed further.
                if (consumed != null)
                {
                    e.Effect = DragDropEffects.None;
                    return;
                }
            }
            var files = DraggedFiles(e);
            // External files go to the file hook next; a refused drop falls through to
            // BaseControl.
            if (files != null && ExternalFileDrop.TryDrop(files))
            {
                e.Effect = DragDropEffects.Copy;
                return;
            }
            if (Prism.Ioc.ContainerLocator.Container.Resolve<IApplicationStatusService>().Status != ApplicationStatus.None)
                return;
            BaseControl?.OnDragDrop(BaseControl, e);
        }

        private void GLControl_DragLeave(object sender, EventArgs e)
        {
            // The external hook is told about the leave even while the application status blocks
            // forwarding to BaseControl.
            ExternalFileDrop?.DragLeave();
            if (Prism.Ioc.ContainerLocator.Container.Resolve<IApplicationStatusService>().Status != ApplicationStatus.None)
                return;
            BaseControl?.OnDragLeave(BaseControl, e);
        }
    
        private void GLControl_QueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
            if (Prism.Ioc.ContainerLocator.Container.Resolve<IApplicationStatusService>().Status != ApplicationStatus.None)
                return;
            BaseControl?.OnQueryContinueDrag(BaseControl, e);
        }
        
        #endregion
        
        /// <summary>
        /// Per-thread nesting depth of Render, so frames drawn on different threads do not defer
        /// each other.
        /// </summary>
        [System.ThreadStatic]
        private static int _frameDepth;

        /// <summary>
        /// Per-thread queue of engines whose frame was requested while another frame was being
        /// drawn on that thread.
        /// </summary>
        [System.ThreadStatic]
        private static System.Collections.Generic.List<MyRenderControlEngine> _deferredFrames;

        /// <summary>
        /// Draws one frame for this engine once it is loaded and enabled, then drains frames queued
        /// during it.
        /// </summary>
        public void Render()
        {
            if(_loaded == false)
                return;
            if(Enable == false)
                return;
            if (BaseControl == null)
                return;
            // A frame requested while another frame is being drawn on this thread is deferred.
            if (_frameDepth > 0)
            {
                _deferredFrames ??= new System.Collections.Generic.List<MyRenderControlEngine>();
                if( ! _deferredFrames.Contains(this))
                {
                    _deferredFrames.Add(this);
                }
                return;
            }
            _frameDepth++;
            try
            {
                var totalSw = System.Diagnostics.Stopwatch.StartNew();
                RenderVulkanFrame();
                // Written after RenderVulkanFrame, which clears LastSubTimings at its start, so
                // the total survives into the timings of this frame.
                LastSubTimings["_TotalVkFrame"] = totalSw.Elapsed.TotalMilliseconds;
            }
            finally
            {
                _frameDepth--;
            }
            // Runs after the depth is back to zero, so each queued engine draws as a top-level
            // frame.
            RenderDeferredFrames();
        }

        /// <summary>
        /// Frames requested while a host frame was being drawn are queued
        /// and executed non-reentrantly after the host returns.
        /// </summary>
        private static void RenderDeferredFrames()
        {
            var pending = _deferredFrames;
            if (pending == null || pending.Count == 0)
            {
                return;
            }
            // Copied and cleared before drawing: frames requested during the drain go into the
            // cleared list, and each engine's own Render call drains them in turn.
            MyRenderControlEngine[] snapshot = pending.ToArray();
            pending.Clear();
            foreach (MyRenderControlEngine engine in snapshot)
            {
                engine.Render();
            }
        }

        /// <summary>
        /// Each LastSubTimings entry is the time since the previous mark, tracked through prev;
        /// early returns leave only the entries reached so far.
        /// </summary>
        private void RenderVulkanFrame()
        {
            LastSubTimings.Clear();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            double prev = 0;
            if (_swapchainManager == null && _vkContext != null)
            {
                _swapchainManager = _vkContext.SwapchainManager;
            }

            // On the UI thread the control is read directly; other threads use the
            // handle snapshot and query its client size through Win32.
            int width;
            int height;
            IntPtr childHandle;
            // Size falls back from the host's client size to the parent's client size to the Win32
            // client rect. Example: the host still reports 0x0 before layout while its parent is
            // 1280x720, so the frame uses 1280x720.
            if (Environment.CurrentManagedThreadId == _uiThreadId)
            {
                Control ctrl = HostControl;
                width = ctrl.ClientSize.Width;
                height = ctrl.ClientSize.Height;
                if (width <= 0 || height <= 0)
                {
                    Control parent = ctrl.Parent;
                    if (parent != null)
                    {
                        width = parent.ClientSize.Width;
                        height = parent.ClientSize.Height;
                    }
                }
                if (width <= 0 || height <= 0)
                {
                    if (ctrl.IsHandleCreated)
                    {
                        TryGetHwndClientSize(ctrl.Handle, out width, out height);
                    }
                }

                // The first call logs once; a later UI-thread call logs one more time if the first
                // saw a zero size and a positive size has appeared.
                if (!_vkDiagLogged
                    || (_vkDiagLogged && !_vkDiagSizeValid && width > 0 && height > 0))
                {
                    if (width > 0 && height > 0)
                    {
                        _vkDiagSizeValid = true;
                    }
                    _vkDiagLogged = true;
                    _logger.Debug("VkRender diag: Key='{Key}', HostControl.Size={W}x{H}, ClientSize={CW}x{CH}, Parent={P}, ParentSize={PW}x{PH}, HandleCreated={HC}, Handle={Hnd}, Visible={Vis}, Created={Cr}",
                        Key,
                        ctrl.Width,
                        ctrl.Height,
                        ctrl.ClientSize.Width,
                        ctrl.ClientSize.Height,
                        ctrl.Parent?.GetType().Name ?? "null",
                        ctrl.Parent?.ClientSize.Width ?? -1,
                        ctrl.Parent?.ClientSize.Height ?? -1,
                        ctrl.IsHandleCreated,
                        ctrl.IsHandleCreated ? ctrl.Handle : IntPtr.Zero,
                        ctrl.Visible,
                        ctrl.Created);
                }
                childHandle = ctrl.IsHandleCreated ? ctrl.Handle : IntPtr.Zero;
                // The UI thread refreshes the snapshot on every frame, so a recreated handle
                // reaches the render-thread path too.
                _snapHandle = childHandle;
            }
            else
            {
                // Рендер-поток: читает снимок хэндла, не трогая контрол.
                childHandle = _snapHandle;
                // Without a handle snapshot or with an empty client rect, the render thread draws
                // nothing.
                if (childHandle == IntPtr.Zero || !TryGetHwndClientSize(childHandle, out width, out height))
                {
                    return;
                }
                if (!_vkDiagLogged)
                {
                    _vkDiagLogged = true;
                    _vkDiagSizeValid = width > 0 && height > 0;
                    _logger.Debug("VkRender diag (render thread): Key='{Key}', Handle={Hnd}, ClientRect={W}x{H}", Key, childHandle, width, height);
                }
            }

            // No swapchain manager, no handle or an empty size means no frame and no change to
            // held-frame state.
            if (_swapchainManager == null
                || childHandle == IntPtr.Zero
                || width <= 0
                || height <= 0)
            {
                 return;
            }

            // Hidden panel (minimized window, hidden tab): no frame is drawn.
            if (!IsHwndShown(childHandle))
            {
                // Entering the hidden state records when hiding began; the log is written only on
                // the transition.
                NoteHiddenSkip(hidden: true);
                // Fill the panel until the first real frame after it is shown again.
                if (_panel != null)
                {
                    _panel.FillUntilFirstFrame = true;
                }
                // Cleared so the first frame after the panel shows again is fully drawn rather
                // than held.
                _heldFrameValid = false;
                // BaseControl still gets a tick while hidden, with the time it has been hidden.
                NotifyHiddenTick();
                return;
            }
            // Becoming visible again bumps BaseControl.ShownGeneration once, in NoteHiddenSkip.
            NoteHiddenSkip(hidden: false);

            // Size unchanged and the control holds its presented frame: keep the last frame.
            if (_heldFrameValid && width == _lastFrameWidth && height == _lastFrameHeight)
            {
                // The control decides whether its last presented frame is still current; if not,
                // the frame is redrawn at the same size.
                if (BaseControl.HoldsPresentedFrame)
                {
                    LastSubTimings["HeldFrame"] = sw.Elapsed.TotalMilliseconds;
                    return;
                }
            }

            double t = sw.Elapsed.TotalMilliseconds;
            LastSubTimings["SizeCalc"] = t - prev;
            prev = t;
            // The swapchain is ensured before the size is recorded, so the recorded size is the
            // one last passed to EnsureSwapchain.
            _swapchainManager.EnsureSwapchain(Key, childHandle, width, height);
            _lastFrameWidth = width;
            _lastFrameHeight = height;
            t = sw.Elapsed.TotalMilliseconds;
            LastSubTimings["EnsureSwapchain"] = t - prev;
            prev = t;

            // Bytes are normalized to 0..1; the default component 25 becomes about 0.098.
            float clear_r = ClearColor.R / 255f;
            float clear_g = ClearColor.G / 255f;
            float clear_b = ClearColor.B / 255f;
            float clear_a = ClearColor.A / 255f;

            VkSwapchainManager.FrameInfo? frame = _swapchainManager.BeginFrame(Key, clear_r, clear_g, clear_b, clear_a);
            // A frame that cannot begin returns with no EndFrame call and leaves the held-frame
            // flag unchanged.
            if (frame == null)
            {
                return;
            }
            t = sw.Elapsed.TotalMilliseconds;
            LastSubTimings["BeginFrame"] = t - prev;
            prev = t;

            var vkRsm = _rsm as VkRenderStateManager;
            VkSwapchainManager.FrameInfo f = frame.Value;

            // The previous active frame is pushed before binding this one and popped after
            // EndFrame, so a frame nested inside another leaves the outer binding intact.
            vkRsm?.PushActiveFrame();
            // The frame's own line pipeline wins; the manager's shared line pipeline is the
            // fallback.
            vkRsm?.SetActiveFrame(
                f.CommandBuffer,
                f.Extent,
                f.RenderPass,
                _swapchainManager.ColorQuadPipeline,
                _swapchainManager.TexturedQuadPipeline,
                _swapchainManager.MappingChannelsPipeline,
                f.LinePipeline ?? _swapchainManager.LinePipeline,
                _swapchainManager.TextPipeline,
                _swapchainManager.FixtureQuadPipeline,
                _swapchainManager.FixtureTextPipeline,
                f.Framebuffer,
                f.LoadRenderPass,
                _swapchainManager.TexturedQuadPipelineKeepAlpha);
            t = sw.Elapsed.TotalMilliseconds;
            LastSubTimings["SetActiveFrame"] = t - prev;
            prev = t;
            try
            {
                _rsm.EnableAlphaBlend();
                // The viewport covers the whole swapchain extent in pixels.
                _rsm.SetViewport(0, 0, width, height);
                if (BaseControl != null)
                {
                    var cachedSize = new OpenTK.Mathematics.Vector3d(width, height, 0);
                    // The size is assigned only when it differs, so an unchanged size does not
                    // reassign it on every frame.
                    if (BaseControl.Size != cachedSize)
                    {
                        BaseControl.Size = cachedSize;
                    }
                }
                // Maps x from 0 to width and y from 0 to height onto clip space, so BaseControl
                // draws in pixel units.
                OpenTK.Mathematics.Matrix4 matrix = OpenTK.Mathematics.Matrix4.CreateOrthographicOffCenter(
                    0, width,
                    0, height,
                    -1, 1);

                t = sw.Elapsed.TotalMilliseconds;
                LastSubTimings["Setup"] = t - prev;
                prev = t;

                // One text batch per frame.
                var textRendererOwner = Prism.Ioc.ContainerLocator.Container?.Resolve<TorveRia.Common.Interfaces.Graphics.ITextRenderer>();
                // All text drawn by the control tree in this frame goes into one batch, ended even
                // if rendering throws.
                textRendererOwner?.BeginBatch();
                try
                {
                    BaseControl.Render(matrix);
                }
                finally
                {
                    textRendererOwner?.EndBatch();
                }
                t = sw.Elapsed.TotalMilliseconds;
                LastSubTimings["ControlRender"] = t - prev;
                prev = t;
                // The control's own sub-timings are copied with a prefix.
                if (BaseControl.LastRenderSubTimings.Count > 0)
                {
                    foreach (var kv in BaseControl.LastRenderSubTimings)
                    {
                        LastSubTimings["Ctrl:" + kv.Key] = kv.Value;
                    }
                }
            }
            finally
            {
                // Runs even when BaseControl.Render throws: the active frame is cleared, the frame
                // ended and the previous binding restored in that order, and the frame counts as
                // held.
                vkRsm?.ClearActiveFrame();
                _swapchainManager.EndFrame(Key);
                vkRsm?.PopActiveFrame();
                if (_panel != null)
                {
                    // The panel's blank fill stops after the first completed frame following a
                    // hide or creation.
                    _panel.FillUntilFirstFrame = false;
                }
                _heldFrameValid = true;
                t = sw.Elapsed.TotalMilliseconds;
                LastSubTimings["EndFrame"] = t - prev;
            }
        }

        /// <summary>
        /// Creates the swapchain ahead of the first frame. Handle and size are read on the UI thread.
        /// </summary>
        public void PrewarmSwapchain()
        {
            // Creates the swapchain without drawing a frame; the recorded frame size is not
            // updated, so the first Render still calls EnsureSwapchain.
            Control ctrl = HostControl;
            if (ctrl == null || ctrl.IsDisposed)
            {
                return;
            }
            System.IntPtr snappedHandle = IntPtr.Zero;
            int snappedWidth = 0;
            int snappedHeight = 0;
            // Reads handle and size on the UI thread with the same fallbacks as RenderVulkanFrame;
            // without a handle it leaves the zero defaults.
            void Snap()
            {
                if (!ctrl.IsHandleCreated)
                {
                    return;
                }
                snappedHandle = ctrl.Handle;
                snappedWidth = ctrl.ClientSize.Width;
                snappedHeight = ctrl.ClientSize.Height;
                if (snappedWidth <= 0 || snappedHeight <= 0)
                {
                    Control parent = ctrl.Parent;
                    if (parent != null)
                    {
                        snappedWidth = parent.ClientSize.Width;
                        snappedHeight = parent.ClientSize.Height;
                    }
                }
                if (snappedWidth <= 0 || snappedHeight <= 0)
                {
                    TryGetHwndClientSize(snappedHandle, out snappedWidth, out snappedHeight);
                }
            }
            try
            {
                // From another thread the snapshot runs on the UI thread through Invoke, which
                // blocks until it finishes; a failure there is logged and ends the prewarm.
                if (ctrl.InvokeRequired)
                {
                    ctrl.Invoke(Snap);
                }
                else
                {
                    Snap();
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "PrewarmSwapchain UI snapshot failed for '{Key}'", Key);
                return;
            }
            // Nothing is created without a handle and a positive size.
            if (snappedHandle == IntPtr.Zero || snappedWidth <= 0 || snappedHeight <= 0)
            {
                return;
            }
            if (_swapchainManager == null && _vkContext != null)
            {
                _swapchainManager = _vkContext.SwapchainManager;
            }
            if (_swapchainManager == null)
            {
                return;
            }
            try
            {
                // A creation failure is logged and not rethrown, so prewarming never fails the
                // caller.
                _swapchainManager.EnsureSwapchain(Key, snappedHandle, snappedWidth, snappedHeight);
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "PrewarmSwapchain create failed for '{Key}' ({W}x{H})", Key, snappedWidth, snappedHeight);
            }
        }
        
        /// <summary>
        /// The camera is attached only when BaseControl implements ICameraControl; otherwise it is
        /// null.
        /// </summary>
        private MyOpenglMouseEvent Convert(MouseEventArgs e)
        {
            var loc = new OpenTK.Mathematics.Vector3d(e.X, e.Y, 0.0);
            TorveRia.Common.Interfaces.ICamera camera = null;

            if (BaseControl is ICameraControl cc)
            {
                camera = cc.Camera;
            }
            return new MyOpenglMouseEvent(loc, e.Button, e.Delta, camera);
        }

        private void RegisterVulkanSurface()
        {
            // Surface registration needs both a live handle and a resolved context; otherwise it
            // is skipped.
            if (HostControl.IsHandleCreated == false || _vkContext == null)
            {
                return;
            }

            // Registered with the client size, which excludes borders, unlike the outer size given
            // to BaseControl in the load step.
            _vkContext.RegisterRenderSurface(
                Key,
                HostControl.Handle,
                HostControl.ClientSize.Width,
                HostControl.ClientSize.Height);
        }

        /// <summary>
        /// Returns false for a zero handle, a failed GetClientRect or an empty rect; the outputs
        /// stay at zero on the first two and hold the measured size on the last.
        /// </summary>
        private static bool TryGetHwndClientSize(IntPtr hwnd, out int width, out int height)
        {
            width = 0;
            height = 0;
            if (hwnd == IntPtr.Zero)
            {
                return false;
            }
            if (!GetClientRect(hwnd, out RECT rect))
            {
                return false;
            }

            // Example: a rect of 0,0,1024,768 gives 1024x768 and true; a minimized child can
            // report 0,0,0,0, which gives 0x0 and false.
            width = rect.Right - rect.Left;
            height = rect.Bottom - rect.Top;
            return width > 0 && height > 0;
        }

        // Окно видно и его корневое окно не свёрнуто.
        public static bool IsHwndShown(nint hwnd)
        {
            if (hwnd == IntPtr.Zero || !IsWindowVisible(hwnd))
            {
                return false;
            }
            // A missing root counts as not minimized, so such a window is treated as shown when it
            // is visible.
            nint root = GetAncestor(hwnd, GaRoot);
            return root == IntPtr.Zero || !IsIconic(root);
        }

        private void NotifyHiddenTick()
        {
            var control = BaseControl;
            if (control == null)
            {
                return;
            }
            // Ошибка такта скрытой панели только логируется.
            try
            {
                // Hidden time in seconds; with a frequency of 10,000,000 ticks per second, a
                // difference of 25,000,000 ticks gives 2.5.
                control.OnHiddenTick((System.Diagnostics.Stopwatch.GetTimestamp() - _hiddenSinceTicks)
                    / (double)System.Diagnostics.Stopwatch.Frequency);
            }
            catch (Exception e)
            {
                _logger.Warn(e, "[Render] Панель '{Key}': такт скрытой панели не прошёл", Key);
            }
        }

        /// <summary>
        /// Forwards a busy caption to the panel; does nothing when there is no panel.
        /// </summary>
        internal void SetBusyCaption(ViewportBusyOverlay.Caption caption)
        {
            _panel?.SetBusy(caption);
        }

        private void NoteHiddenSkip(bool hidden)
        {
            // Repeated calls with the same state do nothing, so the timestamp, generation and log
            // change only on transitions.
            if (hidden == _hiddenSkipping)
            {
                return;
            }
            _hiddenSkipping = hidden;
            if (hidden)
            {
                _hiddenSinceTicks = System.Diagnostics.Stopwatch.GetTimestamp();
            }
            if (!hidden
                && BaseControl != null)
            {
                BaseControl.ShownGeneration++;
            }
            // Logged only when the visibility changes.
            _logger.Info(hidden
                ? "[Render] Панель '{Key}' не видна — кадр не рисуется"
                : "[Render] Панель '{Key}' снова видна — кадр рисуется", Key);
        }

        /// <summary>
        /// Destroys the swapchain at once, unlike DisposeDeferred, which queues its destruction
        /// with the swapchain manager.
        /// </summary>
        public void Dispose()
        {
            MyGLControlEngineStore.Remove(this);
            _swapchainManager?.Destroy(Key);
            ReleaseCpuSide();
        }

        /// <summary>
        /// Disposes the CPU side now and defers the swapchain destruction to the swapchain manager.
        /// </summary>
        public void DisposeDeferred()
        {
            // Disabled first so a Render call arriving during teardown returns without drawing.
            Enable = false;
            MyGLControlEngineStore.Remove(this);
            _vkContext?.SwapchainManager?.DeferDestroySwapchain(Key);
            ReleaseCpuSide();
        }

        /// <summary>
        /// Unregisters the surface, detaches every handler wired in the constructor, zeroes the
        /// handle snapshot and disposes the control tree, panel and auxiliary control.
        /// </summary>
        private void ReleaseCpuSide()
        {
            if (_cpuReleased)
            {
                return;
            }
            _cpuReleased = true;
            _vkContext?.UnregisterRenderSurface(Key);
            HostControl.HandleCreated -= glControl_Layers_Panel_Load;
            HostControl.HandleDestroyed -= HostControl_HandleDestroyed;
            HostControl.SizeChanged -= glControl_Layers_Panel_SizeChanged;
            // Zeroed after the handle events are detached, so a later HandleDestroyed cannot run
            // the handler here again.
            _snapHandle = IntPtr.Zero;
            HostControl.MouseMove -= GLControl_MouseMove;
            HostControl.MouseDown -= GLControl_MouseDown;
            HostControl.MouseUp -= GLControl_MouseUp;
            HostControl.MouseCaptureChanged -= GLControl_MouseCaptureChanged;
            HostControl.MouseWheel -= GLControl_MouseWheel;
            HostControl.MouseClick -= GLControl_MouseClick;
            HostControl.MouseDoubleClick -= GLControl_MouseDoubleClick;
            HostControl.MouseEnter -= GLControlOnMouseEnter;
            HostControl.MouseLeave -= GLControl_MouseLeave;
            HostControl.KeyDown -= GLControl_KeyDown;
            HostControl.KeyUp -= GLControl_KeyUp;
            HostControl.LostFocus -= GLControl_LostFocus;
            HostControl.DragEnter -= GLControl_DragEnter;
            HostControl.DragDrop -= GLControl_DragDrop;
            HostControl.DragLeave -= GLControl_DragLeave;
            HostControl.DragOver -= GLControl_DragOver;
            HostControl.QueryContinueDrag -= GLControl_QueryContinueDrag;

            BaseControl?.Dispose();
            HostControl?.Dispose();
            GLControl?.Dispose();

            // The hook handlers are detached last, after the controls they dispatch into are
            // disposed.
            _mouseHookOpengl.OnMouseMove -= MouseHookOpenglOnOnMouseMove;
            _mouseHookOpengl.OnMouseUp -= MouseHookOpenglOnOnMouseUp;
        }
    }
}
