/*
 * Declares event delegates for drag-and-drop with a drawing point, for key-down with input key
 * arguments, and for mouse events.
 */
using TorveRia.Common.Interfaces;
using MyOpenGL.Structs;
using System.Drawing;

namespace ValdeZa;

public delegate void MyDragEventHandler(object sender, System.Windows.Forms.DragEventArgs e, System.Drawing.Point p);
public delegate void OnKeyDownDelegate(object sender, System.Windows.Input.KeyEventArgs e);
public delegate void OnMouseEventDelegate(object sender, MyOpenglMouseEvent e);
