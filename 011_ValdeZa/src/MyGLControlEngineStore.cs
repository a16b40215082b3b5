using System.Collections.Generic;

namespace ValdeZa
{
    /// <summary>The live viewport engines, in creation order.</summary>
    public static class MyGLControlEngineStore
    {
        private static readonly List<MyRenderControlEngine> List = new();

        /// <summary>A snapshot, so callers may add or remove engines while walking it.</summary>
        public static IReadOnlyList<MyRenderControlEngine> Engines
        {
            get { lock (List) return List.ToArray(); }
        }

        public static void Add(MyRenderControlEngine engine)
        {
            lock (List) if (!List.Contains(engine)) List.Add(engine);
        }

        public static void Remove(MyRenderControlEngine engine)
        {
            lock (List) List.Remove(engine);
        }
    }
}
