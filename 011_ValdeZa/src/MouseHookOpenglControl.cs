using System;
using System.Drawing;
using System.Windows.Forms;


namespace ValdeZa
{
    /// <summary>
    /// Follows a drag that started on a viewport with the global mouse hook: moves and the release
    /// are turned into viewport events (client coordinates, the pressed button, the press's camera)
    /// until the release or Stop.
    /// </summary>
    public sealed class MouseHookOpenglControl
    {
        private OpenGLControl _control;
        private MyOpenglMouseEvent _press;
        private Func<Point, Point> _screenToClient;
        private Point _lastScreen;

        public event EventHandler<MyOpenglMouseEvent> OnMouseMove;
        public event EventHandler<MyOpenglMouseEvent> OnMouseUp;

        public bool Started { get; private set; }

        public void Start(OpenGLControl control, MyOpenglMouseEvent press, Point lastHookPoint, Func<Point, Point> screenToClient)
        {
            Stop();
            _control = control;
            _press = press;
            _screenToClient = screenToClient;
            _lastScreen = lastHookPoint;
            Started = true;
            MouseHook.MouseAction += OnHook;
            MouseHook.Start();
        }

        public void Stop()
        {
            if (!Started) return;
            Started = false;
            MouseHook.MouseAction -= OnHook;
            MouseHook.Stop();
            _control = null;
            _press = null;
        }

        private void OnHook(object sender, MSLLHOOKSTRUCT hook, MouseMessages message)
        {
            if (!Started) return;
            var screen = new Point(hook.pt.x, hook.pt.y);
            var client = _screenToClient?.Invoke(screen) ?? screen;
            switch (message)
            {
                case MouseMessages.WM_MOUSEMOVE:
                    if (screen == _lastScreen) return;
                    _lastScreen = screen;
                    OnMouseMove?.Invoke(this, Event(client, _press.Button));
                    break;
                case MouseMessages.WM_LBUTTONUP when _press.Button == MouseButtons.Left:
                case MouseMessages.WM_RBUTTONUP when _press.Button == MouseButtons.Right:
                case MouseMessages.WM_MBUTTONUP when _press.Button == MouseButtons.Middle:
                    var up = Event(client, _press.Button);
                    Stop();
                    OnMouseUp?.Invoke(this, up);
                    break;
            }
        }

        private MyOpenglMouseEvent Event(Point client, MouseButtons button) =>
            new(new OpenTK.Mathematics.Vector3d(client.X, client.Y, 0.0), button, 0, _press.Camera);
    }
}
