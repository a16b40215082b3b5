using System;

namespace TorveRia.Common.Graphics
{
    /// <summary>
    /// Scoped override for capture renders that bypass the live accumulation pipeline.
    /// While a scope is active on a thread, temporal noise reads a fixed frame key (the
    /// capture seed, low six bits) instead of the live counter. Scopes nest; disposing one
    /// restores the previous seed.
    /// </summary>
    public static class StableCaptureNoise
    {
        [ThreadStatic] private static int _depth;
        [ThreadStatic] private static int _seed;

        /// <summary>True while any <see cref="Begin"/> scope is open.</summary>
        public static bool IsActive => _depth > 0;

        /// <summary>The key read while active; 0 outside a scope.</summary>
        public static int Seed => _seed;

        public static IDisposable Begin(int seed = 0)
        {
            int previous = _seed;
            // Only the low six bits survive: seed 70 gives 6 and -1 gives 63.
            _seed = seed & 63;
            // _depth counts open scopes on this thread only; [ThreadStatic] keeps other threads on
            // the live counter.
            _depth++;
            return new Scope(previous);
        }

        /// <summary>What a noise counter flows as this frame: the live counter
        /// normally, the capture seed inside a scope.</summary>
        public static int FrameFor(int counter) => IsActive ? _seed : counter;

        private sealed class Scope : IDisposable
        {
            private readonly int _previous;
            private bool _done;

            public Scope(int previous) => _previous = previous;

            public void Dispose()
            {
                // A second Dispose is a no-op, so the depth is never decremented twice for one
                // scope.
                if (_done)
                    return;
                _done = true;
                _depth = Math.Max(0, _depth - 1);
                // Restores the seed seen when this scope began, which is 0 once the outermost
                // scope closes.
                _seed = _previous;
            }
        }
    }
}
