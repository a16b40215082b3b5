/*
 * Two decisions for viewport mouse input, both based on whether any button is held and whether a
 * gesture press or hook is already active.
 */
using System.Windows.Forms;

namespace ValdeZa;

public static class ViewportGestureFilter
{
    public static bool ShouldDropMove(MouseButtons buttons, bool gesturePressed, bool hookStarted)
    {
        // With no button held, a move is never dropped.
        if (buttons == MouseButtons.None)
            return false;
        // A move made while buttons are held is dropped only when neither a gesture press nor a
        // hook has begun.
        return !gesturePressed && !hookStarted;
    }

    public static bool ShouldCloseOrphanedGesture(MouseButtons buttons, bool gesturePressed, bool hookStarted)
    {
        // Only checked when every button has been released. Any gesture or hook still marked
        // active at that point is left over and should be closed.
        if (buttons != MouseButtons.None)
            return false;
        return gesturePressed || hookStarted;
    }
}
