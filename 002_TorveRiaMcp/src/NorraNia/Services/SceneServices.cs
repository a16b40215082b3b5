/*
 * Undoable scene-tree commands and the tree's selection. The command factory looks up the current
 * project's scene for each command it makes. The selection service keeps a list of nodes and sets
 * or clears each node's IsSelected flag to match.
 */
using System.Collections.Generic;
using System.Linq;
using NorraNia.UniverseLight.Patch;
using NorraNia.Fixtures;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using TorveRiaWPFControls.Commands;

namespace NorraNia.Services
{
    /// <summary>Undoable commands of the 3D scene tree.</summary>
    public interface ISceneCommandFactory
    {
        GlobalUndoRelayCommand CreateSceneItem(SceneItem item);

        GlobalUndoRelayCommand CreateDeleteScene(IEnumerable<Node> nodes);
    }

    public class SceneCommandFactory : ISceneCommandFactory
    {
        private readonly ICurrentLsProjectService _projectService;

        public SceneCommandFactory(ICurrentLsProjectService projectService)
        {
            _projectService = projectService;
        }

        /// <summary>
        /// Read on each call, so a command acts on whichever project is current when it is made.
        /// </summary>
        private IScene Scene => _projectService.CurrentProject.Scene;

        public GlobalUndoRelayCommand CreateSceneItem(SceneItem item) => new CreateSceneItemCommand(Scene, item);

        public GlobalUndoRelayCommand CreateDeleteScene(IEnumerable<Node> nodes) => new DeleteSceneCommand(Scene, nodes);
    }

    /// <summary>The selection of the 3D scene tree (what the Properties panel shows).</summary>
    public interface ISceneSelectionService
    {
        IReadOnlyList<Node> Selected { get; }

        void Select(Node node, object sender);

        void SelectRange(IEnumerable<Node> nodes, object sender);

        void Clear();
    }

    public class SceneSelectionService : ISceneSelectionService
    {
        private List<Node> _selected = new();

        public IReadOnlyList<Node> Selected => _selected;

        public void Select(Node node, object sender) => SelectRange(new[] { node }, sender);

        public void SelectRange(IEnumerable<Node> nodes, object sender)
        {
            // Clearing first unflags nodes of the old selection that the new one leaves out.
            Clear();
            // Nulls are dropped and repeats kept once, so [A, null, A] selects just A.
            _selected = nodes.Where(n => n is not null).Distinct().ToList();
            foreach (var node in _selected) node.IsSelected = true;
        }

        public void Clear()
        {
            foreach (var node in _selected) node.IsSelected = false;
            // A fresh list means a Selected list read earlier is left as it was.
            _selected = new List<Node>();
        }
    }
}
