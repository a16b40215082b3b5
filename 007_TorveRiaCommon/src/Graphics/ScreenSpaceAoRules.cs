namespace TorveRia.Common.Graphics
{
    /// <summary>
    /// Pure rules behind the shared screen-space AO pass. Kept free of
    /// renderer availability branching and device binding so they stay host-checkable.
    /// </summary>
    public static class ScreenSpaceAoRules
    {
        /// <summary>The pass always renders all eight hemisphere samples.</summary>
        public const int Samples = 8;

        /// <summary>Rays the half-rate pass runs at quality level 3 and 4 respectively.</summary>
        public const int HalfPassRays = 6;
        public const int HalfPassRaysFast = 3;

        /// <summary>
        /// Only levels 3 and 4 run the half-rate pass; any other level gets 0 rays.
        /// </summary>
        public static int HalfPassRaysFor(int qualityLevel) => qualityLevel switch
        {
            3 => HalfPassRays,
            4 => HalfPassRaysFast,
            _ => 0,
        };

        /// <summary>
        /// Quality levels 1 and 2 always use screen AO; levels 3 and 4 use it only when their
        /// rays do not run on RTX.
        /// </summary>
        public static bool UsesScreenAo(int qualityLevel, bool raysOnRtx = false)
            => (qualityLevel is 1 or 2)
            || ((qualityLevel is 3 or 4) && !raysOnRtx);

        /// <summary>Frames after which a silent owner's claim on the pass expires.</summary>
        public const int OwnerTimeoutFrames = 30;

        /// <summary>The owner key capture renders claim the pass under.</summary>
        public const string CaptureOwner = "capture";

        /// <summary>
        /// May `key` OWN the pass at (owner, ownerFrame) on `frame`: there is no owner, `key`
        /// is the owner, or the owner's claim has expired.
        /// </summary>
        public static bool MayOwn(string owner, long ownerFrame, string key, long frame)
            => owner == null || owner == key || frame - ownerFrame > OwnerTimeoutFrames;

        /// <summary>
        /// May `key` TAKE (re)ownership on `frame`: a capture always may; any other key may
        /// whenever it may own the pass, treating a capture owner as no owner.
        /// </summary>
        public static bool MayTake(string owner, long ownerFrame, string key, long frame)
            => key == CaptureOwner || MayOwn(owner == CaptureOwner ? null : owner, ownerFrame, key, frame);

        /// <summary>True when a nonzero active buffer is the frame buffer or the swapchain buffer.</summary>
        public static bool IsLiveFrameBuffer(ulong active, ulong frameBuffer, ulong swapchainBuffer)
            => active != 0 && (active == frameBuffer || active == swapchainBuffer);
    }
}
