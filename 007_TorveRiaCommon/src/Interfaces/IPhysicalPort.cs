/*
 * Contract for a device's output port that holds a patched fixture list, reports the universes and
 * addresses it spans, and produces port data for output. By default only a port in Dmx mode counts
 * as patchable, and the send path reuses GetData.
 */
using TorveRia.Common.Enums;
using OpenTK.Mathematics;

namespace TorveRia.Common.Interfaces;

public interface IPhysicalPort: ISaveLoad
{
   public IDevice Device { get; }

   public IndexedSet<IBaseFixturePatchElement> FixturesList { get; set; }

   int StartUniverse1 { get; }

   int LastUniverse1 { get; }

   AddressUniverse LastAddress { get; }

   AddressUniverse NextAddress { get; }

   bool Visible { get; set; }
   
   string ShortName { get; set; }

   bool IsPatchable => PortMode == PhysicalPortMode.Dmx;

   PhysicalPortMode PortMode { get; set; }

   IPortData GetData(ArtNetControllerTypePort artNetControllerTypePort);
   
   IPortDataWithFixtures GetDataWithFixtures();

   /// <summary>
   /// The default body only forwards to GetData, so an implementation can supply its own. Default
   /// interface members are reachable only through an IPhysicalPort reference, not through the
   /// implementing class type.
   /// </summary>
   public IPortData GetDataForSend(ArtNetControllerTypePort artNetControllerTypePort) => GetData(artNetControllerTypePort);

   void Add(IBaseFixturePatchElement basePatchElement);

   IEnumerable<IBaseFixturePatchElement> GetFixtureErrors();

   AddressUniverse GetLastAddress(int index);
}
