/*
 * Widens a single-precision 3-D vector to double precision, component by component.
 */
using TorveRia.Common.Extensions.MathExtension;
using OpenTK.Mathematics;

namespace NorraNia.Extension
{
	public static class Vector3Extension
	{
		public static Vector3d ToDouble(this Vector3 v)
		{
			return new Vector3d(v.X, v.Y, v.Z);
		}
	}
}
