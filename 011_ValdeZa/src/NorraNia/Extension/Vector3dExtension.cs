using TorveRia.Common.Extensions.MathExtension;
using OpenTK.Mathematics;
namespace NorraNia.Extension
{
	/// <summary> Extension of 3d vector. </summary>
	public static class Vector3dExtension
	{
		/// <summary>
		/// Narrows to float, so precision beyond float is lost.
		/// </summary>
		public static Vector3 ToFloat(this Vector3d v)
		{
			return new Vector3((float)v.X, (float)v.Y, (float)v.Z);
		}
	}
}
