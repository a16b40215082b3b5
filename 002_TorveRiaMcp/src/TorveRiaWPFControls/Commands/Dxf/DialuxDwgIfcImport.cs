// Stand-in: reading DWG and IFC files needs libraries that no registry serves for this build. Both
// DIALux importers refuse the file with a message that names the way through (export as DXF).
using System;

namespace TorveRiaWPFControls.Commands
{
    public sealed class DwgDialuxImportManager
    {
        public DialuxReadResult Import(string file) =>
            throw new NotSupportedException("This build cannot read DWG files (no DWG library). Export the DIALux project as DXF.");
    }

    public sealed class IfcDialuxImportManager
    {
        public DialuxReadResult Import(string file) =>
            throw new NotSupportedException("This build cannot read IFC files (no IFC library). Export the DIALux project as DXF.");
    }
}
