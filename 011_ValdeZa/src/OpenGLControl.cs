/*
 * Models a node in a tree of 2D controls that are drawn through a render-state manager and a gizmo
 * renderer, with mouse events routed down the same tree. Each control stores a Location relative
 * to its parent. Render composes translations downward, calling OnRender, then the children, then
 * OnRenderOverlay. Mouse dispatch subtracts Location at each level, so every control hit-tests in
 * its parent's coordinate space. Adding to Controls sets the child's Parent, and lookups walk up
 * through Parent or down through Controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TorveRia.Common;
using TorveRia.Common.Interfaces.Graphics;
using OpenGLRenderer;
using OpenTK.Mathematics;
using Prism.Ioc;

namespace ValdeZa
{
    public class OpenGLControl : IDisposable
    {
        /// <summary>
        /// Z is carried through unchanged by the Width and Height setters; only Size replaces all
        /// three components.
        /// </summary>
        private Vector3d _size;
        public event SizeChangedDelegate OnSizeChanged;
        private bool _isMouseOver;
        private const int RowEdgeShade = 22;
        public event EventHandler MouseOver;
        public event EventHandler MouseOut;
        public event EventHandler LostFocus;
        public event OnKeyDownDelegate KeyDown;
        public event OnMouseEventDelegate PreviewMouseDown;
        public event OnMouseEventDelegate PreviewMouseUp;
        public event OnMouseEventDelegate PreviewMouseMove;
        public event OnMouseEventDelegate PreviewMouseWheel;
        public event OnMouseEventDelegate PreviewMouseClick;
        public event OnMouseEventDelegate PreviewMouseDoubleClick;
        public event OnMouseEventDelegate PreviewDragStop;

        public readonly Dictionary<string, double> LastRenderSubTimings = new Dictionary<string, double>();

        public bool UseSizeForScale { get; set; } = true;

        public int ShownGeneration { get; internal set; }

        public virtual void OnHiddenTick(double hiddenSeconds)
        {
        }

        /// <summary>
        /// Maps x from 0 to width and y from 0 to height into clip space, with the origin at the
        /// bottom-left and y growing upward; depth is limited to -1..1.
        /// </summary>
        protected static Matrix4 CreateScreenOrtho(float width, float height)
        {
            return Matrix4.CreateOrthographicOffCenter(0f, width, 0f, height, -1f, 1f);
        }

        /// <summary>
        /// A new control is visible and hit-testable, but its transparent background has alpha 0,
        /// so the base OnRender draws nothing until BackgroundColor is given some opacity.
        /// </summary>
        public OpenGLControl()
        {
            IsVisible = true;
            IsHitVisible = true;
            BackgroundColor = Color.Transparent;

            Controls = new FastObservableCollection<OpenGLControl>();
            Controls.CollectionChanged += ControlsOnCollectionChanged;
        }

        public virtual bool IsVisible { get; set; }

        public bool IsHitVisible { get; set; }

        public bool IsMouseOver
        {
            get => _isMouseOver;
            set
            {
                // MouseOver and MouseOut fire only on a change, so repeated hits during dispatch
                // raise MouseOver once, and the first miss after that raises MouseOut once.
                if (_isMouseOver != value)
                {
                    _isMouseOver = value;
                    {
                        if (_isMouseOver)
                        {
                            MouseOver?.Invoke(this, EventArgs.Empty);
                        }
                        else
                        {
                            MouseOut?.Invoke(this, EventArgs.Empty);
                        }
                    }
                }
            }

        }

        public Color BackgroundColor { get; set; }

        public Color BorderColor { get; set; }

        public double BorderThickness { get; set; }

        /// <summary>
        /// When true, OnRender draws the timeline row chrome (fill plus edge lines)
        /// instead of the plain background and border.
        /// </summary>
        public bool DrawAsTimelineRow { get; set; }

        /// <summary>
        /// Vertical distance between adjacent row tops. Values &lt;= 0 resolve to Height
        /// at render time.
        /// </summary>
        public double RowPitch { get; set; }

        public double Width
        {
            get => _size.X;
            set => Size = new Vector3d(value, _size.Y, _size.Z);
        }
        public double Height
        {
            get => _size.Y;
            set => Size = new Vector3d(_size.X, value, _size.Z);
        }
        public Vector3d Size
        {
            get => _size;
            // Every assignment raises OnSizeChanged, even when the value is unchanged; Width and
            // Height both go through here, so setting them one after the other raises it twice.
            set
            {
                _size = value;
                OnSizeChanged?.Invoke(this, value);
            }
        }

        public virtual Vector3d Location { get; set; }

        public Vector3d AbsoluteLocation
        {
            get
            {
                // Sums the Location of this control and every ancestor, walking the chain again on
                // each read; for example, a child at (10,10) under a parent at (100,50) under a
                // root at (0,0) gives (110,60).
                Vector3d res = Location;
                OpenGLControl c = Parent;
                while (c != null)
                {
                    res += c.Location;
                    c = c.Parent;
                }

                return res;
            }
        }
        public OpenGLControl Parent { get; set; }

        /// <summary>
        /// Built from Location, so it is in the parent's coordinate space, which is the space the
        /// dispatch and search methods pass in.
        /// </summary>
        public RectangleD Rectangle => new RectangleD(Location.X, Location.Y, Width, Height);

        public object Tag { get; set; }

        #region Children

        public FastObservableCollection<OpenGLControl> Controls { get; }

        /// <summary>
        /// Only added items get Parent set to this control; removing or clearing items leaves their
        /// Parent pointing here.
        /// </summary>
        private void ControlsOnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (var c in e.NewItems)
                {
                    ((OpenGLControl)c).Parent = this;
                }
            }
        }

        #endregion


        public void Render(Matrix4 parentTransform)
        {
            // An invisible control skips its whole subtree, children included.
            if ( !IsVisible )
            {
                return;
            }
          
          
            // In OpenTK's row-vector order the local translation is applied before the parent
            // transform, so nested offsets accumulate; the z translation is 0, so Location.Z has
            // no effect on drawing.
            var modelMatrix = Matrix4.CreateTranslation((float)Location.X, (float)Location.Y, 0) * parentTransform;
            OnRender(modelMatrix);

            var childTransform = GetChildTransform(modelMatrix);
            RenderChildren(childTransform);

            // The overlay is drawn after the children, so it lands on top of them, and it uses
            // this control's own matrix rather than the child transform.
            OnRenderOverlay(modelMatrix);
        }

        /// <summary>
        /// True when this control holds the presented frame. The base implementation returns false.
        /// </summary>
        public virtual bool HoldsPresentedFrame => false;

        /// <summary>
        /// Children draw in collection order, so later entries paint over earlier ones;
        /// DispatchNormal walks them in reverse to reach the topmost first.
        /// </summary>
        protected virtual void RenderChildren(Matrix4 childTransform)
        {
            foreach (var renderableObject in Controls)
            {
                renderableObject.Render(childTransform);
            }
        }

        protected virtual void OnRender(Matrix4 modelMatrix)
        {
            // Alpha 0 skips both the fill and the border, so a transparent control with a
            // BorderColor still shows no border.
            if (BackgroundColor.A > 0)
            {
                // Row mode returns early, so the plain quad and the gizmo border are not drawn.
                if (DrawAsTimelineRow)
                {
                    RenderTimelineRow(modelMatrix);
                    return;
                }
                var rsm = Rsm;
                rsm.DrawColorQuad(modelMatrix, new Vector2((float)Width, (float)Height), BackgroundColor);
                var gizmo = Gizmo;
                gizmo.RenderBorder(modelMatrix, (float)Height, (float)Width, BorderColor, 1.0f);
            }
        }

        private void RenderTimelineRow(Matrix4 modelMatrix)
        {
            var rsm = Rsm;
            // Nothing is drawn for a non-positive width, or when RowRect finds no usable pitch.
            if (Width <= 0 || !RowRect(out float top, out float rowH)) return;
            rsm.DrawColorQuad(Matrix4.CreateTranslation(0f, top, 0f) * modelMatrix,
                new Vector2((float)Width, rowH), BackgroundColor);
            DrawTimelineRowEdges(modelMatrix);
        }

        /// <summary>
        /// Draws the row framing: 1px border lines on the left and right edges, a lighter
        /// top edge and a darker bottom edge.
        /// Render-thread only.
        /// </summary>
        protected void DrawTimelineRowEdges(Matrix4 modelMatrix)
        {
            var rsm = Rsm;
            if (Width <= 0 || !RowRect(out float top, out float rowH)) return;
            float width = (float)Width;
            // Places the quad at the snapped row top; the left line and the top line share this
            // matrix.
            var edge = Matrix4.CreateTranslation(0f, top, 0f) * modelMatrix;
            rsm.DrawColorQuad(edge, new Vector2(1f, rowH), BorderColor);  // left
            rsm.DrawColorQuad(Matrix4.CreateTranslation(width - 1f, top, 0f) * modelMatrix,
                              new Vector2(1f, rowH), BorderColor);        // right
            // For example, with BackgroundColor (100, 250, 5) the top line uses (122, 255, 27)
            // after clamping and the bottom line uses (78, 228, 0); alpha is kept.
            rsm.DrawColorQuad(edge, new Vector2(width, 1f), Shade(BackgroundColor, RowEdgeShade));       // top
            rsm.DrawColorQuad(Matrix4.CreateTranslation(0f, top + rowH - 1f, 0f) * modelMatrix,
                              new Vector2(width, 1f), Shade(BackgroundColor, -22));           // bottom
        }

        /// <summary>
        /// Pixel-snapped top offset and height of the row, derived from the absolute
        /// location and the row pitch (or Height when no pitch is set). The height excludes
        /// the 1px bottom line and is at least 1.
        /// Render-thread only.
        /// </summary>
        public bool RowRect(out float top, out float height)
        {
            // The outputs are zeroed first, so a false result leaves both at 0.
            top = 0f; height = 0f;
            double pitch = RowPitch > 0 ? RowPitch : Height;
            if (pitch <= 0) return false;
            double originY = AbsoluteLocation.Y;
            // top is the offset from the control's origin to the nearest whole pixel, so a
            // fractional absolute Y still starts the row on a pixel boundary.
            top = (float)(Math.Round(originY) - originY);
            // Example: AbsoluteLocation.Y 10.4 and pitch 20 give top = 10 - 10.4 = -0.4 and height
            // = (30 - 10.4) + 0.4 - 1 = 19. The fill covers absolute y 10 up to 29, and the next
            // row snaps to 30. Math.Round rounds halves to even, so 10.5 snaps to 10.
            height = (float)(Math.Round(originY + pitch) - originY) - top - 1f;
            // Handles tiny pitches: origin 10 with pitch 1 computes 0, which is raised to one
            // pixel.
            if (height < 1f) height = 1f;
            return true;
        }

        /// <summary>
        /// Each RGB channel is shifted by delta and clamped to 0..255.
        /// </summary>
        private static Color Shade(Color color, int delta) =>
            Color.FromArgb(color.A,
                Math.Clamp(color.R + delta, 0, 255),
                Math.Clamp(color.G + delta, 0, 255),
                Math.Clamp(color.B + delta, 0, 255));

        /// <summary>
        /// Subclasses can override this to change where children draw; the base hands them this
        /// control's model matrix unchanged.
        /// </summary>
        protected virtual Matrix4 GetChildTransform(Matrix4 modelMatrix)
        {
            return modelMatrix;
        }

        protected virtual void OnRenderOverlay(Matrix4 modelMatrix)
        {
        }

        /// <summary>
        /// Runs the preview pass first and skips the normal pass when the event comes back handled.
        /// globalPos is in the coordinate space of this control's parent. With hook set, this
        /// control receives the event even when the point lies outside it.
        /// </summary>
        public void DispatchEvent(Vector3d globalPos, MyOpenglMouseEvent e, MouseEventType eventType, bool hook = false)
        {
            DispatchPreview(globalPos, e, eventType, hook);
            if (e.Handled) return;
            DispatchNormal(globalPos, e, eventType, hook);
        }
        void DispatchPreview(Vector3d globalPos, MyOpenglMouseEvent e, MouseEventType eventType,
            bool isHook = false)
        {
            if (!IsVisible)
            {
                return;
            }
            // Children get the point in this control's space, while this control hit-tests
            // globalPos against Rectangle in its parent's space. Example: this control at (100,50)
            // and point (115,65) give (15,15), which falls inside a child placed at (10,10).
            var localPos = globalPos - Location;
            // Children go first, in insertion order, and the walk stops at the first one that
            // leaves the event handled, so ancestors then see no preview.
            foreach (var c in Controls)
            {
                c.DispatchPreview(localPos, e, eventType, isHook);
                if (e.Handled)
                {
                    return;
                }
            }

            var hit = false;
            if (IsHitVisible )
            {
                hit = Rectangle.Contains(globalPos.Xy);
                // With hook, the event is raised even on a miss, but hovered is then false, so
                // IsMouseOver is not set to true.
                if (isHook || hit)
                {
                    RaisePreviewEvent(eventType, e, localPos, hit);
                }
            }
        }
        void DispatchNormal(Vector3d globalPos, MyOpenglMouseEvent e, MouseEventType eventType, bool isHook = false)
        {
            if (!IsVisible)
            {
                return;
            }
            var localPos = globalPos - Location;
            //reverse children must be first
            for (int i = Controls.Count - 1; i >= 0; i--)
            {
                var c = Controls[i];
                c.DispatchNormal(localPos, e, eventType);
            }

            if (IsHitVisible)
            {
                var hit = Rectangle.Contains(globalPos.Xy);
                // A control raises only while e.Handled is false. A miss clears IsMouseOver, while
                // a hit that is not raised leaves it as it was.
                if ((!e.Handled) && (isHook || hit))
                {
                    RaiseNormalEvent(eventType, e, localPos);
                }
                else
                {
                    if (hit == false)
                    {
                        IsMouseOver = false;
                    }
                }
            }
            else
            {
                // A control that is not hit-testable never stays marked as hovered.
                IsMouseOver = false;
            }
        }

        private void RaisePreviewEvent(MouseEventType eventType, MyOpenglMouseEvent e, Vector3d localPos, bool hovered = true)
        {
            if (hovered)
            {
                IsMouseOver = true;
            }
            // LocationLocal is overwritten at each control that raises, so handlers read the point
            // in their own control's space.
            e.LocationLocal = localPos;
            switch (eventType)
            {
                case MouseEventType.MouseDown:
                    PreviewMouseDown?.Invoke(this, e);
                    break;
                case MouseEventType.MouseUp:
                    PreviewMouseUp?.Invoke(this, e);
                    break;
                case MouseEventType.MouseMove:
                    PreviewMouseMove?.Invoke(this, e);
                    break;
                case MouseEventType.MouseWheel:
                    PreviewMouseWheel?.Invoke(this, e);
                    break;
                case MouseEventType.MouseClick:
                    break;
                case MouseEventType.MouseDoubleClick:
                    PreviewMouseDoubleClick?.Invoke(this, e);
                    break;
                case MouseEventType.DragStop:
                    PreviewDragStop?.Invoke(this, e);
                    break;
            }
        }

        private void RaiseNormalEvent(MouseEventType eventType, MyOpenglMouseEvent e, Vector3d localPos)
        {
            IsMouseOver = true;
            e.Handle(this);
            e.LocationLocal = localPos;
            switch (eventType)
            {
                case MouseEventType.MouseDown:
                    MouseDown?.Invoke(this, e);
                    break;
                case MouseEventType.MouseUp:
                    MouseUp?.Invoke(this, e);
                    break;
                case MouseEventType.MouseMove:
                    MouseMove?.Invoke(this, e);
                    break;
                case MouseEventType.MouseWheel:
                    MouseWheel?.Invoke(this, e);
                    break;
                case MouseEventType.MouseClick:
                    MouseClick?.Invoke(this, e);
                    break;
                case MouseEventType.MouseDoubleClick:
                    MouseDoubleClick?.Invoke(this, e);
                    break;
                case MouseEventType.DragStop:
                    DragStop?.Invoke(this, e);
                    break;
            }
        }

        public delegate void MyDragEventHandler(OpenGLControl sender, DragEventArgs e, Point p);
        public event OnMouseEventDelegate MouseDown;
        public event OnMouseEventDelegate MouseUp;
        public event OnMouseEventDelegate MouseMove;
        public event OnMouseEventDelegate MouseWheel;
        public event OnMouseEventDelegate MouseClick;
        public event OnMouseEventDelegate MouseDoubleClick;
        public event OnMouseEventDelegate DragStop;
        public event DragEventHandler DragEnter;
        public event DragEventHandler DragDrop;
        public event EventHandler DragLeave;
        public event MyDragEventHandler DragOver;
        public event QueryContinueDragEventHandler QueryContinueDrag;

        /// <summary>
        /// These On* methods raise the event of sender, not of this control, while passing this as
        /// the event's sender; a null sender does nothing.
        /// </summary>
        public void OnQueryContinueDrag(OpenGLControl sender,
            QueryContinueDragEventArgs e)
        {
            if (sender != null)
            {
                sender.QueryContinueDrag?.Invoke(this, e);
            }
        }

        public void OnDragEnter(OpenGLControl sender, DragEventArgs e)
        {
            if (sender != null)
            {
                sender.DragEnter?.Invoke(this, e);
            }
        }

        public void OnDragOver(OpenGLControl sender, DragEventArgs e, Point p)
        {
            if (sender != null)
            {
                sender.DragOver?.Invoke(this, e, p);
            }
        }

        public void OnDragDrop(OpenGLControl sender, DragEventArgs e)
        {
            if (sender != null)
            {
                sender.DragDrop?.Invoke(this, e);
            }
        }

        public void OnDragLeave(OpenGLControl sender, EventArgs e)
        {
            if (sender != null)
            {
                sender.DragLeave?.Invoke(this, e);
            }
        }

        /// <summary>
        /// Unlike the drag methods, LostFocus is raised with sender itself as the event's sender.
        /// </summary>
        public void OnLostFocus(OpenGLControl sender, EventArgs e)
        {
            if (sender != null)
            {
                sender.LostFocus?.Invoke(sender, e);
            }
        }
        private IGizmoRenderer _gizmo;
        /// <summary>
        /// Resolved from the Prism container on first use and cached per instance, so the container
        /// must be set up before a control first renders.
        /// </summary>
        private IGizmoRenderer Gizmo => _gizmo ?? (_gizmo = ContainerLocator.Container.Resolve<IGizmoRenderer>());

        private IRenderStateManager _rsm;
        private IRenderStateManager Rsm => _rsm ?? (_rsm = ContainerLocator.Container.Resolve<IRenderStateManager>());

        protected static bool IsVulkanBackend => true;

        public virtual void OnKeyDown(OpenGLControl sender, System.Windows.Input.KeyEventArgs keyEventArgs)
        {
            if (sender != null)
            {
                sender.KeyDown?.Invoke(sender, keyEventArgs);
            }
        }


        /// <summary>
        /// Returns the nearest ancestor of type T, never this control itself, or null when no
        /// ancestor matches.
        /// </summary>
        public T FindParentControl<T>() where T : OpenGLControl
        {
            OpenGLControl parent = Parent;
            while (parent != null)
            {
                if (parent is T t) return t;
                parent = parent.Parent;
            }
            return null;
        }

        /// <summary>
        /// Finds a child control in the tree that is of a certain type but also
        /// where the point is in the Rectangle
        /// </summary>
        /// <param name="p"></param>
        /// <param name="ignoreHitVisible">If set to true, controls that are not hit visible are searched as well.</param>
        /// <returns></returns>
        public T FindChildControl<T>(Vector3d p, bool ignoreHitVisible = false) where T : class
        {
            // p is in this control's parent space, like Rectangle. The search is depth-first with
            // children before their parent, so the deepest matching control under the point wins.
            // This control itself is returned when it matches and no descendant does.
            if (!IsVisible)
            {
                return null;
            }
            if (!ignoreHitVisible && !IsHitVisible)
            {
                return null;
            }

            FindResult result = new FindResult();
            FindChildren(this, p, result, typeof(T), ignoreHitVisible);
            return result.control as T;
        }

        /// <summary>
        /// One instance is shared across the recursion; once a match is stored, Handled stops every
        /// remaining branch.
        /// </summary>
        class FindResult
        {
            public bool Handled;
            public OpenGLControl control;
        }

        private void FindChildren(OpenGLControl control, Vector3d globalPoint,
            FindResult result, Type controlType, bool ignoreHitVisible = false)
        {
            if (result.Handled)
            {
                return;
            }
            // Invisible controls are skipped with their whole subtree, and so are non-hit-testable
            // ones unless ignoreHitVisible is set.
            if (!control.IsVisible)
            {
                return;
            }
            if (!ignoreHitVisible && !control.IsHitVisible)
            {
                return;
            }
            Vector3d localPosition = globalPoint - control.Location;
            // Children are searched in insertion order, so among overlapping siblings the first
            // added wins, which is the opposite of DispatchNormal's last-first order.
            foreach (OpenGLControl child in control.Controls)
            {
                FindChildren(child, localPosition, result, controlType, ignoreHitVisible);
                if (result.Handled)
                {
                    return;
                }
            }
            // IsAssignableFrom also accepts subclasses and interface implementations of the
            // requested type.
            var isRightType = controlType.IsAssignableFrom(control.GetType());
            if (isRightType)
                if (control.Rectangle.Contains(globalPoint.Xy))
                {
                    result.Handled = true;
                    result.control = control;
                }
        }

        /// <summary>
        /// Yields every descendant in pre-order (a child, then its subtree, then the next child),
        /// excluding this control and ignoring visibility, then keeps those of type T.
        /// </summary>
        public IEnumerable<T> FindChildrenControls<T>() where T : class 
        {
            return dg<T>(this).OfType<T>();
        }

        /// <summary>
        /// Its type argument is not used; the recursion is lazy, so the tree is walked only as the
        /// caller enumerates.
        /// </summary>
        internal static IEnumerable<OpenGLControl> dg<T>(OpenGLControl parent) where T : class
        {
            foreach (var child in parent.Controls)
            {
                yield return child;

                foreach (var c in dg<T>(child))
                {
                    yield return c;
                }
            }
        }

        /// <summary>
        /// Converts a point in the root's parent space into this control's own space by subtracting
        /// the summed offsets of the whole chain.
        /// </summary>
        public Vector3d GetMouseRelative(Vector3d globalPoint)
        {
            return globalPoint - AbsoluteLocation;
        }

        /// <summary>
        /// Disposes the subtree depth-first, then empties Controls; the disposed children keep
        /// their Parent reference.
        /// </summary>
        public virtual void Dispose()
        {
            foreach (OpenGLControl c in Controls)
            {
                c.Dispose();
            }
            Controls.Clear();
        }
    }
}
