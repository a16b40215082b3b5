/*
 * Declares a delegate for size-change notifications that passes the sender and the new size as a
 * double-precision vector.
 */
using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Interfaces;
using TorveRia.Common.Interfaces.Graphics;
using MyOpenGL.Camera;
using MyOpenGL.Helper;
using MyOpenGL.Structs;
using OpenTK.Mathematics;
using System.Windows.Forms;

namespace ValdeZa
{
	public delegate void SizeChangedDelegate(object sender, Vector3d newsize);
}
