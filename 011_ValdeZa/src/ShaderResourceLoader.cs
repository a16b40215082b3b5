using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ValdeZa
{
    /// <summary>
    /// Shader sources are stored as resource files made of sections. Each section starts with a "--
    /// name" line.
    /// </summary>
    public static class ShaderResourceLoader
    {
        public static string GetShaderFromResource(string shaderName)
        {
            // The part before the first dot picks the resource and the rest picks the section. For
            // example, "Scene.vertex" reads resource "Scene", section "vertex".
            string[] parts = shaderName.Split('.');
            if (parts.Any())
            {
                // Try the resource name first, then the name with a .glsl suffix.
                string firstPart = parts[0];
                // The plain name is tried first, then the name with ".glsl".
                object value = ValdeZa.Properties.Resources.ResourceManager.GetObject(firstPart, CultureInfo.InvariantCulture)
                             ?? ValdeZa.Properties.Resources.ResourceManager.GetObject(firstPart + ".glsl", CultureInfo.InvariantCulture);
                if (value == null)
                {
                    // No embedded resource with this name – caller can try loading from file
                    return null;
                }

                // A resource may come back as a string or as raw bytes. Bytes are decoded with BOM
                // detection.
                string shader = value is string s ? s : DecodeShaderBytes(value as byte[]);
                if (string.IsNullOrEmpty(shader))
                {
                    return null;
                }

                // With no dot, IndexOf returns -1, so the whole name is used as the section name.
                shaderName = shaderName.Substring(shaderName.IndexOf('.') + 1);
                return SubShader(shader, shaderName);
            }

            return null;
        }

        /// <summary>
        /// Load shader by name: first from assembly manifest resource (e.g. file name like "Scene.glsl"
        /// or name "Scene"), then no result. Caller can then try from disk.
        /// </summary>
        public static string GetShaderFromResourceAsFile(string shaderName)
        {
            string[] parts = shaderName.Split('.');
            if (parts.Length == 0)
            {
                return null;
            }

            string nameOnly = parts[0];
            // Everything after the first dot, with the inner dots rejoined, is the section name.
            // Without a dot, the whole file text is returned.
            string suffix = parts.Length > 1 ? string.Join(".", parts.Skip(1)) : null;
            string shader = GetEmbeddedResourceText(nameOnly) ?? GetEmbeddedResourceText(nameOnly + ".glsl");
            if (shader == null)
            {
                return null;
            }
            if (suffix == null)
            {
                return shader;
            }
            return SubShader(shader, suffix);
        }

        /// <summary>
        /// Gets the embedded shader text from the executing assembly by resource name or file name.
        /// </summary>
        private static string GetEmbeddedResourceText(string resourceFileName)
        {
            var assembly = typeof(ShaderResourceLoader).Assembly;
            // Takes the first manifest name that ends with the given text, ignoring case. Manifest
            // names carry namespace prefixes, so only a suffix match works.
            string resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith(resourceFileName, System.StringComparison.OrdinalIgnoreCase));
            if (resourceName == null)
            {
                return null;
            }
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    return null;
                }
                using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                {
                    // The StreamReader may leave a leading BOM character, which would break the
                    // first "-- " tag search, so it is trimmed.
                    return reader.ReadToEnd().TrimStart('\uFEFF');
                }
            }
        }

        /// <summary>
        /// Extracts one entry from a multi-entry shader source by "-- name" and reads to the next "-- " or end.
        /// </summary>
        private static string SubShader(string src, string shaderName)
        {
            // The search is ordinal and finds the first occurrence. A name that is a prefix of
            // another section, such as "vert" before "vertex", can match the longer tag.
            int tagIndex = src.IndexOf("-- " + shaderName, System.StringComparison.Ordinal);
            if (tagIndex < 0)
            {
                return null;
            }

            // Skips "-- " (3 characters) plus the name, so the section body starts right after the
            // tag.
            int startIndex = tagIndex + 3 + shaderName.Length;

            // store it in a string temp and return it
            string ret;
            // The section ends at the next "-- " anywhere in the text, not only at the start of a
            // line.
            int findNextDash = src.IndexOf("-- ", startIndex, System.StringComparison.Ordinal);
            if (findNextDash != -1)
            {
                ret = src.Substring(startIndex, findNextDash - startIndex);
            }
            else
            {
                ret = src.Substring(startIndex, src.Length - startIndex);
            }

            // Removes the rest of the tag line's whitespace and the newline. Trailing text is
            // kept.
            return ret.TrimStart();
        }

        /// <summary>
        /// Decodes the shader text and strips a byte-order mark (UTF-8/UTF-16).
        /// </summary>
        private static string DecodeShaderBytes(byte[] data)
        {
            // Null or empty data yields an empty string, which the caller treats as not found.
            if (data == null || data.Length == 0)
            {
                return string.Empty;
            }

            // Without a recognised BOM, strict UTF-8 is used, so invalid bytes throw instead of
            // being silently replaced.
            var encoding = DetectEncoding(data) ?? new System.Text.UTF8Encoding(false, true);
            try
            {
                var text = encoding.GetString(data);
                return text.TrimStart('\uFEFF');
            }
            catch (System.Text.DecoderFallbackException)
            {
                // As a fallback, lenient UTF-8 decoding substitutes invalid bytes, so loading
                // still returns text.
                return System.Text.Encoding.UTF8.GetString(data).TrimStart('\uFEFF');
            }
        }

        private static System.Text.Encoding DetectEncoding(byte[] data)
        {
            // The order matters: the 3-byte UTF-8 mark is checked first, then the 2-byte marks.
            if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
            {
                return new System.Text.UTF8Encoding(false, true);
            }
            if (data.Length >= 2)
            {
                if (data[0] == 0xFF && data[1] == 0xFE)
                {
                    return System.Text.Encoding.Unicode;
                }
                if (data[0] == 0xFE && data[1] == 0xFF)
                {
                    return System.Text.Encoding.BigEndianUnicode;
                }
            }
            if (data.Length >= 4 && data[0] == 0x00 && data[1] == 0x00 && data[2] == 0xFE && data[3] == 0xFF)
            {
                return System.Text.Encoding.UTF32;
            }
            return null;
        }
    }
}
