/*
 * Widens a single-precision 4x4 matrix to double precision, copying all sixteen entries to the
 * same row and column positions.
 */
using TorveRia.Common.Extensions.MathExtension;
using OpenTK.Mathematics;

namespace NorraNia.Extension
{
	/// <summary> Extension of 4d matrix. </summary>
	public static class Matrix4Extension
	{
		public static Matrix4d ToDouble(this Matrix4 m)
		{
			return new Matrix4d(m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24, m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44);
		}
	}
}
