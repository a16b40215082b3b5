/*
 * Declares the Win32 low-level mouse hook record with its point structure, a handler delegate that
 * passes that record together with its window message, and enums that name mouse event kinds and
 * mouse window messages.
 */
using SmartAssembly.Attributes;
using System;
using System.Runtime.InteropServices;

namespace ValdeZa;

public delegate void MouseHookEventHandler(object sender, MSLLHOOKSTRUCT hook, MouseMessages mouseMessage);

// Win32 X and Y values (hardware values)
[StructLayout(LayoutKind.Sequential), DoNotObfuscateType]
public struct POINT
{
    public int x;
    public int y;
}

/// <summary>
/// Sequential layout keeps the fields in the native Win32 order, so the record can be marshalled
/// from unmanaged memory.
/// </summary>
[StructLayout(LayoutKind.Sequential), DoNotObfuscateType]
public struct MSLLHOOKSTRUCT
{
    public POINT pt;
    public uint mouseData;
    public uint flags;
    public uint time;
    public IntPtr dwExtraInfo;
}

public enum MouseEventType
{
    MouseMove,
    MouseDown,
    MouseUp,
    MouseWheel,
    MouseClick,
    MouseDoubleClick,
    DragStop
}

public enum MouseMessages
{
    WM_MOUSEMOVE = 0x0200, // 512
    WM_LBUTTONDOWN = 0x0201, // 513
    WM_LBUTTONUP = 0x0202, // 514
    WM_RBUTTONDOWN = 0x0204, // 516
    WM_RBUTTONUP = 0x0205, // 517
    WM_MBUTTONDOWN = 0x0207, // 519
    WM_MBUTTONUP = 0x0208, // 520
    WM_MOUSEWHEEL = 0x020A, // 522
}
