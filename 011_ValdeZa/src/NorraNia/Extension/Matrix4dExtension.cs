/*
 * Converts double-precision 4x4 matrices to single precision, extracts a rotation quaternion from
 * the upper 3x3 block, and strips scale from that block by normalising its rows; each method
 * receives the matrix by value, so the caller's matrix is left unchanged.
 */
using TorveRia.Common.Extensions.MathExtension;
using OpenTK.Mathematics;


namespace NorraNia.Extension
{
	/// <summary> Extension of 4d matrix. </summary>
	public static class Matrix4dExtension
	{
		/// <summary>
		/// Each entry is cast to float, so precision is lost and magnitudes beyond the float range
		/// become infinity.
		/// </summary>
		public static Matrix4 ToFloat(this Matrix4d m)
		{
			return new Matrix4((float)m.M11, (float)m.M12, (float)m.M13, (float)m.M14, (float)m.M21, (float)m.M22, (float)m.M23, (float)m.M24, (float)m.M31, (float)m.M32, (float)m.M33, (float)m.M34, (float)m.M41, (float)m.M42, (float)m.M43, (float)m.M44);
		}

		/// <summary>
		/// Reads the upper 3x3 rows, optionally normalising them to remove scale, and builds a unit
		/// quaternion from them; for the identity the trace is 3, so s is 1, W is 1 and X, Y and Z
		/// are 0.
		/// </summary>
		public static Quaterniond ExtractRotation1(this Matrix4d m, bool row_normalise = true)
		{
			// Create a 3x3 matrix from the upper left of the 4x4 matrix
			Vector3d row_0 = m.Row0.Xyz;
			Vector3d row_1 = m.Row1.Xyz;
			Vector3d row_2 = m.Row2.Xyz;

			// Normalise the matrix iff desired
			if (row_normalise)
			{
				row_0 = row_0.Normalized();
				row_1 = row_1.Normalized();
				row_2 = row_2.Normalized();
			}

			Quaterniond q = new Quaterniond();
			q = new Quaterniond();
			double t = row_0[0] + row_1[1] + row_2[2];

			if (t > 0.0)
			{
				double s = System.Math.Sqrt(0.25 * (t + 1.0));
				q.W = s;
				double i_s = 1.0 / (4.0 * s);
				q.X = (row_1[2] - row_2[1]) * i_s;
				q.Y = (row_2[0] - row_0[2]) * i_s;
				q.Z = (row_0[1] - row_1[0]) * i_s;
			}
			else
			{
				// With a non-positive trace, the branch is built on the largest diagonal entry,
				// which keeps the square-root argument and the divisor away from zero.
				if (row_0[0] > row_1[1] && row_0[0] > row_2[2])
				{
					double s = 2.0 * System.Math.Sqrt(1.0 + row_0[0] - row_1[1] - row_2[2]);
					q.X = 0.25 * s;
					double i_s = 1.0 / s;
					q.W = (row_1[2] - row_2[1]) * i_s;
					q.Y = (row_1[0] + row_0[1]) * i_s;
					q.Z = (row_2[0] + row_0[2]) * i_s;
				}
				else if (row_1[1] > row_2[2])
				{
					double s = 2.0 * System.Math.Sqrt(1.0 + row_1[1] - row_0[0] - row_2[2]);
					q.Y = 0.25 * s;
					double i_s = 1.0 / s;
					q.W = (row_2[0] - row_0[2]) * i_s;
					q.X = (row_1[0] + row_0[1]) * i_s;
					q.Z = (row_2[1] + row_1[2]) * i_s;
				}
				else
				{
					double s = 2.0 * System.Math.Sqrt(1.0 + row_2[2] - row_0[0] - row_1[1]);
					q.Z = 0.25 * s;
					double i_s = 1.0 / s;
					q.W = (row_0[1] - row_1[0]) * i_s;
					q.X = (row_2[0] + row_0[2]) * i_s;
					q.Y = (row_2[1] + row_1[2]) * i_s;
				}
			}

			q.Normalize();

			return q;
		}

		/// <summary>
		/// Strips the scale from the upper 3x3 part by normalising each of the first three rows,
		/// leaving only the rotation and the translation.
		/// </summary>
		public static Matrix4d WithoutScale(this Matrix4d m)
		{
			// A row shorter than 1e-12 is returned unchanged, so a collapsed axis does not cause a
			// division by zero.
			static Vector3d Normalize(Vector3d v)
			{
				double length = v.Length;
				return length > 1e-12 ? v / length : v;
			}

			// The fourth element of each of the first three rows is kept, and the fourth row is
			// not touched.
			m.Row0 = new Vector4d(Normalize(m.Row0.Xyz), m.Row0.W);
			m.Row1 = new Vector4d(Normalize(m.Row1.Xyz), m.Row1.W);
			m.Row2 = new Vector4d(Normalize(m.Row2.Xyz), m.Row2.W);
			return m;
		}
	}
}
