/*
 * Records which managed thread currently owns a frame and whether the frame is live. It is a
 * mutable struct, so it must be held in a field and changed in place; calls on a copy change only
 * the copy.
 */
using System;

namespace ValdeZa.Vulkan.VkBackend
{
    internal struct FrameOwnership
    {
        private bool _live;
        private int _ownerThreadId;

        /// <summary>
        /// Claims ownership for the calling thread.
        /// </summary>
        public void Begin()
        {
            _ownerThreadId = Environment.CurrentManagedThreadId;
            _live = true;
        }

        /// <summary>
        /// End clears only the live flag and keeps the last owner id.
        /// </summary>
        public void End()
        {
            _live = false;
        }

        /// <summary>
        /// Re-takes ownership on the current thread, not on whichever thread owned the frame
        /// before.
        /// </summary>
        public void Restore(bool live)
        {
            if (live)
                Begin();
            else
                End();
        }

        /// <summary>
        /// Restores an exact saved pair from Live and OwnerThreadId, including an owner on another
        /// thread.
        /// </summary>
        public void Restore(bool live, int ownerThreadId)
        {
            _ownerThreadId = ownerThreadId;
            _live = live;
        }

        public int OwnerThreadId => _ownerThreadId;

        public bool Live => _live;

        /// <summary>
        /// True only while live and on the recorded thread.
        /// </summary>
        public bool IsOwnedByCurrentThread =>
            _live && Environment.CurrentManagedThreadId == _ownerThreadId;
    }
}
