/*
 * Three undoable commands add, edit and remove a schedule event through an ICalendarEventService.
 * Each command keeps references to the event objects it was given, and its undo calls the opposite
 * service operation on those same objects. The constructors reject null arguments, and none of the
 * commands restricts when it can run.
 */
using TorveRia.Common;
using TorveRia.Common.Calendar;

namespace NorraNia.Commands
{
    /// <summary>Adds a schedule event (undoable).</summary>
    public sealed class AddCalendarEventCommand : GlobalUndoRelayCommand
    {
        private readonly MyCalendarJsonEvent _event;
        private readonly ICalendarEventService _service;

        public AddCalendarEventCommand(MyCalendarJsonEvent calendarEvent, ICalendarEventService service)
        {
            _event = calendarEvent ?? throw new ArgumentNullException(nameof(calendarEvent));
            _service = service ?? throw new ArgumentNullException(nameof(service));
        }

        public override string CommandName { get; set; } = "add calendar event";

        public override bool CanExecute(object? parameter) => true;

        protected override void ExecuteOverride(object? parameter) => _service.AddEvent(_event);

        /// <summary>
        /// Undo removes the same instance that was added, so the service must still hold that
        /// object.
        /// </summary>
        protected override void UnExecuteOverride(object? parameter) => _service.Remove(_event);
    }

    /// <summary>Replaces a schedule event by its edited copy (undoable).</summary>
    public sealed class UpdateCalendarEventCommand : GlobalUndoRelayCommand
    {
        private readonly MyCalendarJsonEvent _old;
        private readonly MyCalendarJsonEvent _new;
        private readonly ICalendarEventService _service;

        /// <summary>
        /// The old and new events are separate objects; undo depends on the old one still matching
        /// the service's entry after execute.
        /// </summary>
        public UpdateCalendarEventCommand(MyCalendarJsonEvent oldEvent, MyCalendarJsonEvent newEvent, ICalendarEventService service)
        {
            _old = oldEvent ?? throw new ArgumentNullException(nameof(oldEvent));
            _new = newEvent ?? throw new ArgumentNullException(nameof(newEvent));
            _service = service ?? throw new ArgumentNullException(nameof(service));
        }

        public override string CommandName { get; set; } = "edit calendar event";

        public override bool CanExecute(object? parameter) => true;

        /// <summary>
        /// The service finds the entry by the old event and puts the edited copy in its place.
        /// </summary>
        protected override void ExecuteOverride(object? parameter) => _service.Update(_old, _new);

        /// <summary>
        /// Undo swaps the arguments: the edited copy is now the one found and replaced by the
        /// original.
        /// </summary>
        protected override void UnExecuteOverride(object? parameter) => _service.Update(_new, _old);
    }

    /// <summary>Removes a schedule event (undoable).</summary>
    public sealed class RemoveCalendarEventCommand : GlobalUndoRelayCommand
    {
        private readonly MyCalendarJsonEvent _event;
        private readonly ICalendarEventService _service;

        public RemoveCalendarEventCommand(MyCalendarJsonEvent calendarEvent, ICalendarEventService service)
        {
            _event = calendarEvent ?? throw new ArgumentNullException(nameof(calendarEvent));
            _service = service ?? throw new ArgumentNullException(nameof(service));
        }

        public override string CommandName { get; set; } = "delete calendar event";

        public override bool CanExecute(object? parameter) => true;

        protected override void ExecuteOverride(object? parameter) => _service.Remove(_event);

        /// <summary>
        /// Undo adds the same event object back instead of a copy.
        /// </summary>
        protected override void UnExecuteOverride(object? parameter) => _service.AddEvent(_event);
    }
}
