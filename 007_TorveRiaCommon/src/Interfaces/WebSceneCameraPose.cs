/*
 * Holds a camera position, look-at target and vertical field of view, and checks whether the pose
 * is usable.
 */
using System;

namespace TorveRia.Common.Interfaces;

public readonly record struct WebSceneCameraPose(double X, double Y, double Z, double TargetX, double TargetY, double TargetZ, double FovY)
{
	/// <summary>
	/// True only if all seven values are finite, FovY lies strictly between 0.017 and 3.06, and
	/// position and target differ by more than 1e-6 on at least one axis.
	/// </summary>
	public bool IsValid =>
		double.IsFinite(this.X) && double.IsFinite(this.Y) && double.IsFinite(this.Z) &&
		double.IsFinite(this.TargetX) && double.IsFinite(this.TargetY) && double.IsFinite(this.TargetZ) &&
		double.IsFinite(this.FovY) && this.FovY is > 0.017 and < 3.06 &&
		(Math.Abs(this.X - this.TargetX) > 1e-6 || Math.Abs(this.Y - this.TargetY) > 1e-6 || Math.Abs(this.Z - this.TargetZ) > 1e-6);
}
