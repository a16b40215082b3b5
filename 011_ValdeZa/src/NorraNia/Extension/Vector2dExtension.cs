using TorveRia.Common.Extensions.MathExtension;
using OpenTK.Mathematics;

namespace NorraNia.Extension
{
	/// <summary> Extension of 2d vector. </summary>
	public static class Vector2dExtension
	{
		/// <summary>
		/// Narrows both components to float, which loses precision.
		/// </summary>
		public static Vector2 ToFloat(this Vector2d v)
		{
			return new Vector2((float)v.X, (float)v.Y);
		}
	}
}
