using TorveRia.Common;
using TorveRia.Common.Enums;
using TorveRia.Common.Interfaces;

namespace NorraNia.LightStream.MediaItems
{
    /// <summary>
    /// The layer tree of a composition: top-level elements (layers and folders with children), drawn from the
    /// last to the first.
    /// </summary>
    public class Composition : IComposition
    {
        public Composition(ResampleMode resampleMode, TimeState timeState)
        {
            ResampleMode = resampleMode;
            TimeState = timeState;
            Elements = new CompositionElementCollection(null!);
        }

        public CompositionElementCollection Elements { get; }

        public ResampleMode ResampleMode { get; set; }

        public TimeState TimeState { get; }

        /// <summary>Every layer of the tree, depth first in on-screen order.</summary>
        public IEnumerable<TimelineEffectItem> GetAllTimelineEffects()
        {
            var stack = new Stack<IEnumerator<ICompositionElement>>();
            stack.Push(Elements.ToList().GetEnumerator());
            while (stack.Count > 0)
            {
                var e = stack.Peek();
                if (!e.MoveNext())
                {
                    stack.Pop();
                    continue;
                }
                if (e.Current is TimelineEffectItem item)
                    yield return item;
                if (e.Current?.Children is { Count: > 0 } children)
                    stack.Push(children.ToList().GetEnumerator());
            }
        }
    }
}
