using System.Windows.Forms;
using OpenTK.Mathematics;
using TorveRia.Common.Interfaces;

namespace ValdeZa
{
    /// <summary>
    /// A mouse event as the viewport's control tree sees it: the position in viewport pixels, the
    /// position local to the control handling it, the button, the wheel delta and the camera of the
    /// viewport. A control that handles it marks it, which stops the routing.
    /// </summary>
    public sealed class MyOpenglMouseEvent
    {
        public MyOpenglMouseEvent(Vector3d location, MouseButtons button, int delta, ICamera camera)
        {
            Location = location;
            LocationLocal = location;
            Button = button;
            Delta = delta;
            Camera = camera;
        }

        public Vector3d Location { get; }
        public Vector3d LocationLocal { get; set; }
        public MouseButtons Button { get; }
        public int Delta { get; }
        public ICamera Camera { get; }
        public bool Handled { get; private set; }
        public OpenGLControl HandledBy { get; private set; }

        public void Handle(OpenGLControl control)
        {
            Handled = true;
            HandledBy = control;
        }
    }
}
