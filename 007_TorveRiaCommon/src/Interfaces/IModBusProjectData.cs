using System.Collections.Generic;
using System.Xml;
using TorveRia.Common.Modbus;

namespace TorveRia.Common.Interfaces
{
    /// <summary>The Modbus settings of a project: the registers that MODBUS triggers poll.</summary>
    public interface IModBusProjectData
    {
        IList<PollTarget> PollTargets { get; }

        void SaveToXml(XmlDocument document);

        void LoadFromXml(XmlDocument document);
    }
}
