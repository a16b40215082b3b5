using System.Windows.Forms;
using ValdeZa.Vulkan;

namespace ValdeZa;

/// <summary>
/// Auxiliary control owned by a render engine. It is never painted by WinForms
/// while <see cref="SuppressPaint"/> is set.
/// </summary>
public class MyGLControl : Control
{
    // Swallows WM_PAINT so the control does not trigger CPU repaints.
    public bool SuppressPaint { get; set; }

    protected override void WndProc(ref Message m)
    {
        // Only the paint message is dropped, and only while suppression is on. Every other
        // message, and paint when suppression is off, reaches the base control, so input and
        // layout keep working.
        if (SuppressPaint && m.Msg == 0x000F)
        {
            return;
        }

        // The base call must run for every message that is not swallowed above. Returning early
        // here would leave the window without default message handling.
        base.WndProc(ref m);
    }
}
