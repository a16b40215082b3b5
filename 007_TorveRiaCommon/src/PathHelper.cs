using System.Globalization;

namespace TorveRia.Common
{
	public static class PathHelper
	{
		/// <summary>
		/// Tries to resolve and return the associated node from path string.
		/// </summary>
		/// <param name="root">The root of the tree.</param>
		/// <param name="path">The parameter associated with this node.</param>
		/// <returns>True when the path resolves to a node.</returns>
		public static bool TryResolve(Node root, string path, out Node? result)
		{
			result = null;
			if (string.IsNullOrWhiteSpace(path)) return false;

			// Tokens are child indices below root, in the same form GetPath produces. The root
			// itself can never be resolved.
			var tokens = path.Split('.');
			int index;
			if (!tryParse(tokens[0], out index) ||
				index >= root.Nodes.Count) return false;

			var node = root.Nodes[index];
			for (int i = 1; i < tokens.Length; i++)
			{
				if (!tryParse(tokens[i], out index) ||
					index >= node.Nodes.Count) return false;
				node = node.Nodes[index];
			}
			result = node;
			return true;
		}

		internal static bool tryParse(string s, out int i)
		{
			// NumberStyles.None rejects signs and whitespace, so negative indices never parse and
			// only the upper bound needs checking. An empty token such as in "0..1" fails.
			return int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out i);
		}
	}
}
