/*
 * Undoable keyframe edits on a property's spline: adding one keyframe, or deleting several. Both
 * commands keep the keyframe objects themselves, so undo adds or deletes the very instances the
 * execute handled, through the spline's AddKeyFrame and DeleteKeyFrame.
 */
using TorveRia.Common;
using TorveRia.Common.PropertyValues;

namespace LightStreamWPFControls.Commands
{
    /// <summary>Adds a keyframe to a property's spline (undoable).</summary>
    public sealed class AddKeyFrameCommand : GlobalUndoRelayCommand
    {
        private readonly IKeyFrameBase _keyFrame;
        private readonly IPropertyValueBase _property;

        public AddKeyFrameCommand(IKeyFrameBase keyFrame, IPropertyValueBase property)
        {
            _keyFrame = keyFrame ?? throw new ArgumentNullException(nameof(keyFrame));
            _property = property ?? throw new ArgumentNullException(nameof(property));
        }

        public override string CommandName { get; set; } = "add keyframe";

        /// <summary>
        /// Both commands can run only while the property has a spline; the ! on SplineBase in
        /// execute and undo rests on this check.
        /// </summary>
        public override bool CanExecute(object? parameter) => _property.SplineBase != null;

        protected override void ExecuteOverride(object? parameter) => _property.SplineBase!.AddKeyFrame(_keyFrame);

        protected override void UnExecuteOverride(object? parameter) => _property.SplineBase!.DeleteKeyFrame(_keyFrame);
    }

    /// <summary>Deletes keyframes of a property's spline (undoable).</summary>
    public sealed class DeleteKeyFrameCommand : GlobalUndoRelayCommand
    {
        private readonly IPropertyValueBase _property;
        private readonly List<IKeyFrameBase> _keyFrames;

        public DeleteKeyFrameCommand(IPropertyValueBase property, IEnumerable<IKeyFrameBase> keyFrames)
        {
            _property = property ?? throw new ArgumentNullException(nameof(property));
            _keyFrames = keyFrames?.ToList() ?? throw new ArgumentNullException(nameof(keyFrames));
        }

        public override string CommandName { get; set; } = "delete keyframes";

        public override bool CanExecute(object? parameter) => _property.SplineBase != null;

        protected override void ExecuteOverride(object? parameter)
        {
            // Each keyframe is deleted through the spline in the order given, and undo adds them
            // back in that same order.
            foreach (var kf in _keyFrames)
                _property.SplineBase!.DeleteKeyFrame(kf);
        }

        protected override void UnExecuteOverride(object? parameter)
        {
            foreach (var kf in _keyFrames)
                _property.SplineBase!.AddKeyFrame(kf);
        }
    }
}
