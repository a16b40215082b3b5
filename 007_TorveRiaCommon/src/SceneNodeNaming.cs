/*
 * Builds scene node names that avoid the names already used in a node tree, with a dot and a
 * zero-padded number as the suffix. BaseNameOf strips one such suffix, WithIndex adds one, and
 * FirstFreeIndexed counts up from 1 until it finds a name not yet taken. Unique first tries the
 * requested name and its base as they are, while Numbered always adds a number. The tree helpers
 * feed headers from Node.Enumerate into these, compared ordinally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace TorveRia.Common
{
    /// <summary>
    /// Имена узлов сцены с трёхзначным числовым суффиксом через точку («Имя.001»).
    /// </summary>
    public static class SceneNodeNaming
    {
        public const char Separator = '.';
        public const int MaxThreeDigitIndex = 999;

        /// <summary> Имя без числового суффикса (и без пробелов по краям). </summary>
        public static string BaseNameOf(string header)
        {
            if (string.IsNullOrEmpty(header)) return string.Empty;
            var trimmed = header.Trim();
            var match = SuffixRegex.Match(trimmed);
            // Example: "  Cube.002 " is trimmed to "Cube.002" and yields "Cube". "Cube.1000" has
            // four digits, so it does not match and is returned whole.
            return match.Success ? trimmed.Substring(0, match.Index) : trimmed;
        }

        /// <summary> Имя с трёхзначным номером. </summary>
        public static string WithIndex(string baseName, int index) =>
            baseName + Separator + index.ToString("D3", CultureInfo.InvariantCulture);

        /// <summary>
        /// Свободное имя: желаемое как есть, иначе базовое имя, иначе первое свободное
        /// базовое имя с номером.
        /// </summary>
        public static string Unique(IEnumerable<string> existingHeaders, string desiredName)
        {
            var taken = ToSet(existingHeaders);
            var name = (desiredName ?? string.Empty).Trim();
            // Example: with Cube and Cube.001 taken, a request for Cube.001 falls through here.
            // The base Cube is taken too, so Cube.002 is returned.
            if (name.Length > 0 && !taken.Contains(name)) return name;

            var baseName = BaseNameOf(name);
            // A name that is only a suffix, such as ".001", has an empty base and is used as its
            // own base.
            if (baseName.Length == 0) baseName = name;
            if (!taken.Contains(baseName)) return baseName;

            return FirstFreeIndexed(taken, baseName) ?? name;
        }

        /// <summary> Первое свободное базовое имя с номером. </summary>
        public static string Numbered(IEnumerable<string> existingHeaders, string desiredName)
        {
            var taken = ToSet(existingHeaders);
            var name = (desiredName ?? string.Empty).Trim();

            var baseName = BaseNameOf(name);
            if (baseName.Length == 0) baseName = name;

            return FirstFreeIndexed(taken, baseName) ?? name;
        }

        /// <summary> Присвоить узлу номерное имя, свободное среди прочих узлов его дерева. </summary>
        public static void Assign(Node node)
        {
            if (node == null) return;
            var root = node.Root ?? node;
            // The node's own header is left out of the taken set so that it does not block itself.
            node.Header = Numbered(
                root.Enumerate().Where(n => !ReferenceEquals(n, node)).Select(n => n.Header),
                node.Header);
        }

        public static void AssignNumbered(Node node)
        {
            Assign(node);
        }

        /// <summary> Раздать копиям узла по очереди свободные номерные имена исходного. </summary>
        public static void AssignClones(Node sceneRoot, IEnumerable<Node> clones, string sourceHeader)
        {
            if (clones == null) return;
            var taken = new HashSet<string>(
                sceneRoot?.Enumerate().Select(n => n.Header) ?? Enumerable.Empty<string>(),
                StringComparer.Ordinal);
            foreach (var clone in clones)
            {
                // Each assigned header joins the taken set. With Cube taken, clones of Cube
                // therefore get Cube.001, Cube.002 and so on, in order.
                var header = Numbered(taken, sourceHeader);
                clone.Header = header;
                taken.Add(header);
            }
        }

        public static string NumberedInTree(Node root, string desiredName)
        {
            if (root == null) return Numbered(Enumerable.Empty<string>(), desiredName);
            return Numbered(root.Enumerate().Select(n => n.Header), desiredName);
        }

        public static string UniqueInTree(Node root, string desiredName)
        {
            // With no tree there is nothing to clash with, so the trimmed name is returned.
            if (root == null) return (desiredName ?? string.Empty).Trim();
            return Unique(root.Enumerate().Select(n => n.Header), desiredName);
        }

        private static HashSet<string> ToSet(IEnumerable<string> headers) =>
            new HashSet<string>((headers ?? Enumerable.Empty<string>()).Where(h => h != null), StringComparer.Ordinal);

        private static string FirstFreeIndexed(HashSet<string> taken, string baseName)
        {
            for (int i = 1; i < int.MaxValue; i++)
            {
                // D3 is a minimum width: index 7 gives Cube.007, and index 1000 gives Cube.1000.
                var candidate = WithIndex(baseName, i);
                if (!taken.Contains(candidate)) return candidate;
            }
            return null;
        }

        private static readonly Regex SuffixRegex =
            new Regex(@"\.\d{3}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    }
}
