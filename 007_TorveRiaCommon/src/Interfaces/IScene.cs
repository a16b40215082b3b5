/*
 * Scene contract. Nodes are added, removed and found by fixture or patch element; FindSceneItems
 * stops at maxResults, which defaults to int.MaxValue. The scene carries tree view state and its
 * lock object, environment settings, a combined light mesh and default cameras. It offers resize,
 * XML load and save, and updates to address text, light mesh and moving-light rotation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;

namespace TorveRia.Common.Interfaces
{
    public interface IScene : IDisposable
    {
        public TreeViewItemManager TreeViewManager { get; set; }
        IEnvironmentSettings EnvironmentSettings { get; set; }

        public object LockTreeViewObject { get; set; }

        ILightMesh AllLightMesh2 { get; }

        public IEnumerable<ICamera> DefaultSceneCameraList { get; set; }

        public Node FindByFixture(IBaseFixturePatchElement fix);

        public void UpdateMoveLightRotation();

        void SaveToXml(XmlDocument document, SaveOptions options);

        public void Resize(Size size);

        void LoadFromXml(XmlDocument document);
        void LoadFromXml(XmlDocument document, ILoadProgressReporter reporter);

        IEnumerable<Node> FindSceneItem(IBasePatchElement fixturePatch);

        IReadOnlyList<Node> FindSceneItems(ISet<IBasePatchElement> patchElements, int maxResults = int.MaxValue);

        Node Add(Node node);

        void Remove(Node node);

        void UpdateAddressAndFixtureText();

        /// <summary>
        /// Returns an IDisposable paired with UpdateAddressAndFixtureText, the same shape as
        /// IPatchManager.SuspendSort.
        /// </summary>
        IDisposable SuspendUpdateAddressAndFixtureText();

        public void UpdateLightMesh();

    }
}
