using System.Collections.Generic;
using System.ComponentModel;
using TorveRia.Common.Enums;
using TorveRia.Common.Interfaces;

namespace TorveRia.Common.Calendar;

/// <summary>Runs the calendar event manager and holds the resolved playback timeline and current state.</summary>
public interface ICalendarEventService : IDisposable, INotifyPropertyChanged
{
	/// <summary>Starts the background manager loop.</summary>
	void StartManager();

	/// <summary>All configured calendar events.</summary>
	ICollection<MyCalendarJsonEvent> Events { get; }

	/// <summary>Year the playback timeline is built for; 0 if not built yet.</summary>
	int TimelineEventsYear { get; }

	/// <summary>Current playback state (run/stop/pause).</summary>
	CalendarRunState CurrentRunState { get; set; }

	/// <summary>The virtual blackout event used when nothing is scheduled.</summary>
	MyCalendarJsonEvent BlackoutCalendarJsonEvent { get; }

	/// <summary>Date and time the service considers "now".</summary>
	DateTime CurrentDateTime { get; }

	/// <summary>The occurrence currently active, or null when between events.</summary>
	ICalendarEventInterval? CurrentCalendarEvent { get; }

	/// <summary>The resolved timeline of occurrences (indicator strip inputs).</summary>
	List<ICalendarEventInterval> Timeline { get; }

	/// <summary>Removes a calendar event.</summary>
	void Remove(MyCalendarJsonEvent eventVmEvent);

	/// <summary>Removes all calendar events.</summary>
	void Clear();

	/// <summary>Adds a calendar event.</summary>
	void AddEvent(MyCalendarJsonEvent backupEvent);

	/// <summary>Stores the calendar state for restart recovery.</summary>
	void SaveCalendarState();

	/// <summary>Stops the background manager loop.</summary>
	void StopManager();

	/// <summary>Replaces an event with an edited copy.</summary>
	void Update(MyCalendarJsonEvent editCalendarEvent, MyCalendarJsonEvent myCalendarJsonEvent);

	/// <summary>Returns the events that play a given media item.</summary>
	List<MyCalendarJsonEvent> GetEventsByMediaItem(IMediaItem mediaItem);

	/// <summary>Occurrences intersecting [from,to) - clipped to the window.</summary>
	IReadOnlyList<ICalendarEventInterval> GetOccurrences(DateTime from, DateTime to);

	/// <summary>Occurrences for a bounded range including gaps, for the strip view.</summary>
	IReadOnlyList<CalendarTimelinePiece> GetTimelinePieces(DateTime from, DateTime to);

	/// <summary>Forces the timeline for the current year to be rebuilt.</summary>
	void RebuildTimeline();

	/// <summary>Invoked when the calendar events collection changes.</summary>
	event EventHandler EventsChanged;

	/// <summary>Playable things pickable for a calendar group block.</summary>
	IReadOnlyList<CalendarPlayTarget> GetPlayTargets();

	/// <summary>Whether calendar event transitions use a timed fade instead of a hard cut.</summary>
	bool EventFadeEnabled { get; set; }

	/// <summary>Duration in seconds of the calendar event transition fade.</summary>
	int EventFadeSeconds { get; set; }
}
