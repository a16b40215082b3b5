using TorveRia.Common.Interfaces;

namespace NorraNia.LightStream.MediaItems
{
    /// <summary>The play clock of a composition: started, paused, sought and stopped by its media item.</summary>
    public class TimeState
    {
        private DateTime _startedAt;
        private TimeSpan _heldElapsed;

        public bool IsPlaying { get; private set; }

        public TimeSpan Elapsed => IsPlaying ? _heldElapsed + (DateTime.Now - _startedAt) : _heldElapsed;

        public void Start(DateTime start)
        {
            _startedAt = start;
            IsPlaying = true;
        }

        public void Pause()
        {
            _heldElapsed = Elapsed;
            IsPlaying = false;
        }

        public void Seek(TimeSpan elapsed)
        {
            _heldElapsed = elapsed;
            _startedAt = DateTime.Now;
        }

        public void Stop()
        {
            IsPlaying = false;
            _heldElapsed = TimeSpan.Zero;
        }
    }

    /// <summary>The duration of a composition (its world time).</summary>
    public class TimeWorld : ITimeWorld
    {
        public TimeSpan World { get; set; } = TimeSpan.FromMinutes(1);
    }

    /// <summary>Duration and elapsed time of a media item; the elapsed time wraps at the duration (compositions loop).</summary>
    public class TimeManagerContainer : ITimeManagerContainer
    {
        public TimeState TimeState { get; } = new();

        public TimeWorld TimeWorld { get; } = new();

        public TimeSpan Duration => TimeWorld.World;

        public TimeSpan Elapsed => Duration > TimeSpan.Zero
            ? TimeSpan.FromTicks(TimeState.Elapsed.Ticks % Duration.Ticks)
            : TimeState.Elapsed;
    }
}
