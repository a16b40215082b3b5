using TorveRia.Common.Extensions.MathExtension;
using OpenTK.Mathematics;

namespace NorraNia.Extension
{
	/// <summary> Extension of 4d vector. </summary>
	public static class Vector4dExtension
	{
		/// <summary>
		/// Narrows each component to float, so precision beyond float is lost.
		/// </summary>
		public static Vector4 ToFloat(this Vector4d v)
		{
			return new Vector4((float)v.X, (float)v.Y, (float)v.Z, (float)v.W);
		}
	}
}
