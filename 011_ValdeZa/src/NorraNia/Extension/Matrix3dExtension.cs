/*
 * Narrows a double-precision 3x3 matrix to single precision, copying all nine entries to the same
 * row and column positions.
 */
using TorveRia.Common.Extensions.MathExtension;
using OpenTK.Mathematics;

namespace NorraNia.Extension
{
	/// <summary> Extension of 3d matrix. </summary>
	public static class Matrix3dExtension
	{
		public static Matrix3 ToFloat(this Matrix3d m)
		{
			return new Matrix3((float)m.M11, (float)m.M12, (float)m.M13, (float)m.M21, (float)m.M22, (float)m.M23, (float)m.M31, (float)m.M32, (float)m.M33);
		}
	}
}
