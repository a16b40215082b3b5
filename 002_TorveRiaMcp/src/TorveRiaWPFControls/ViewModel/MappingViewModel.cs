using System.Collections.Generic;
using TorveRia.Common;

namespace TorveRiaWPFControls.ViewModel
{
    /// <summary>The mapping panel: the selection of the field that the move tools act on.</summary>
    public interface IMappingViewModel
    {
        IList<Node> SelectedNodes { get; }

        /// <summary>The field's drawing is out of date (the fixtures moved).</summary>
        void Invalidate();
    }

    public sealed class MappingViewModel : IMappingViewModel
    {
        public IList<Node> SelectedNodes { get; } = new List<Node>();

        public int Revision { get; private set; }

        public void Invalidate() => Revision++;
    }
}
