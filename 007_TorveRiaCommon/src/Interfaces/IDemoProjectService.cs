using System.Collections.Generic;

namespace TorveRia.Common.Interfaces;

/// <summary>
/// Demo projects are never opened in place. CreateCopyForOpening returns a copy to open instead.
/// </summary>
public interface IDemoProjectService
{
	/// <summary>
	/// Gets all available demo project definitions.
	/// </summary>
	/// <returns>Collection of demo project info.</returns>
	IReadOnlyList<DemoProjectInfo> GetDemoProjects();

	/// <summary>
	/// Determines whether the given project path is a demo project.
	/// </summary>
	/// <param name="path">Full project file path.</param>
	/// <returns><c>true</c> if the path belongs to a demo project; otherwise, <c>false</c>.</returns>
	bool IsDemoPath(string path);

	/// <summary>
	/// Creates a copy of the demo project and returns the path to the copy.
	/// </summary>
	/// <param name="demoPath">Path to the original demo project file.</param>
	/// <returns>Path to the created copy.</returns>
	/// <exception cref="System.IO.FileNotFoundException">Demo project file not found.</exception>
	/// <exception cref="System.InvalidOperationException">Path is not a demo project.</exception>
	string CreateCopyForOpening(string demoPath);

	/// <summary>
	/// Determines whether the specified demo project can be reset to its original state.
	/// </summary>
	/// <param name="demoPath">Path to the demo project file.</param>
	/// <returns><c>true</c> when an original backup exists; otherwise, <c>false</c>.</returns>
	bool CanReset(string demoPath);

	/// <summary>
	/// Restores the demo project file from its original backup.
	/// </summary>
	/// <param name="demoPath">Path to the demo project file.</param>
	/// <exception cref="System.IO.FileNotFoundException">Backup does not exist.</exception>
	/// <exception cref="System.InvalidOperationException">Path is not a demo project.</exception>
	void ResetToOriginal(string demoPath);
}
