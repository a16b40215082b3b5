/*
 * Patch of fixture nodes. Nodes are added and removed singly or in ranges, sorted, and found by 2D
 * point or by fixture. The patch is saved and loaded as XML, optionally with a progress reporter.
 * It exposes a lock object, and SuspendSort returns an IDisposable.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using TorveRia.Common.Enums;
using TorveRia.Common.Patch;
using TorveRia.Common.Utils;
using OpenTK.Mathematics;

namespace TorveRia.Common.Interfaces
{
    public interface IPatchManager : IDisposable
    {
        TreeViewItemManager TreeViewManager { get; }


        object LockObject { get; }

        /// <summary>
        /// updateBeamSettings carries the same flag that IProjectFixtureLibrary.UpdateFixture
        /// takes.
        /// </summary>
        public void SetNewFixture(IFixture fixture, bool updateBeamSettings);

        public void SetNewFixtures(ICollection<IFixture> fixtures, bool updateBeamSettings);


        public void Clear();

        public IEnumerable<BasePatchElementInfoHelper> GetAllFixturesInfo();

        AddressUniverse GetLastUnlinkAddress();

        public void AddRange(IEnumerable<Node> nodes);

        public void RemoveRange(IEnumerable<Node> nodes);

        public void Sort();
        /// <summary>
        /// Returns an IDisposable, the same shape as IScene.SuspendUpdateAddressAndFixtureText.
        /// </summary>
        public IDisposable SuspendSort();

        void LoadFromXml(XmlDocument document);

        public void LoadFromXml(XmlDocument document, ILoadProgressReporter reporter);

        void SaveToXml(XmlDocument document);

        void Remove(Node node);

        public IEnumerable<IBasePatchElement> GetUnlinkFixtures();

        List<Node> FindNode(Vector2d xy);

        IEnumerable<IBasePatchElement> FindAll(IFixture fixture);
    }
}
