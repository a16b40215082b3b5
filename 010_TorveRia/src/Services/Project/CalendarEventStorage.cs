/*
 * Holds the project's calendar events as a list, writes each as JSON into the project XML and
 * rebuilds an Ical.Net calendar from the list after every change. Calendar is replaced by a new
 * instance on each rebuild instead of being edited, so a reference taken earlier keeps the old
 * events.
 */
using System.Xml;
using Ical.Net.CalendarComponents;
using Ical.Net.DataTypes;
using TorveRia.Common.Calendar;
using TorveRia.Common.Interfaces;

namespace TorveRia.Services.Project;

/// <summary>
/// The project's calendar events, kept in the "calendar" node of the project XML (one "event"
/// element holding each event's JSON), with the Ical.Net calendar rebuilt from them on each change.
/// </summary>
public sealed class CalendarEventStorage : ICalendarEventStorage
{
    private const string NodeName = "calendar";
    private readonly List<MyCalendarJsonEvent> _events = new();

    public Ical.Net.Calendar Calendar { get; private set; } = new();

    /// <summary>
    /// Exposes the list itself; adding through it skips Rebuild, so Calendar only catches up on the
    /// next call that rebuilds.
    /// </summary>
    public ICollection<MyCalendarJsonEvent> Events => _events;

    /// <summary>Plays nothing: used when no event is scheduled.</summary>
    public MyCalendarJsonEvent BlackoutCalendarJsonEvent { get; } = new() { Title = "Blackout", Priority = int.MinValue };

    public void AddEvent(MyCalendarJsonEvent calendarEvent)
    {
        _events.Add(calendarEvent);
        Rebuild();
    }

    public void Remove(MyCalendarJsonEvent calendarEvent)
    {
        _events.Remove(calendarEvent);
        Rebuild();
    }

    public void Clear()
    {
        _events.Clear();
        Rebuild();
    }

    public void Update(MyCalendarJsonEvent oldEvent, MyCalendarJsonEvent newEvent)
    {
        int index = _events.IndexOf(oldEvent);
        // When oldEvent is not in the list, newEvent is appended instead of replacing anything.
        if (index < 0) _events.Add(newEvent);
        else _events[index] = newEvent;
        Rebuild();
    }

    private void Rebuild()
    {
        Ical.Net.Calendar calendar = new();
        foreach (MyCalendarJsonEvent e in _events)
        {
            // Uid is null when the event has no Id; start and end stay unset when
            // CalendarEventClock gives none.
            CalendarEvent item = new() { Summary = e.Title, Uid = e.Id?.ToString() };
            if (CalendarEventClock.PeriodStart(e) is { } start) item.DtStart = new CalDateTime(start);
            if (CalendarEventClock.PeriodEnd(e) is { } end) item.DtEnd = new CalDateTime(end);
            calendar.Events.Add(item);
        }
        Calendar = calendar;
    }

    public void SaveToXml(XmlDocument document)
    {
        XmlElement node = LsProject.ReplaceNode(document, NodeName);
        foreach (MyCalendarJsonEvent e in _events)
        {
            XmlElement item = document.CreateElement("event");
            item.InnerText = e.ToJson();
            node.AppendChild(item);
        }
    }

    public void LoadFromXml(XmlDocument document)
    {
        // Cleared first, so a document without the node loads as no events; items whose JSON
        // FromJson rejects with null are dropped.
        _events.Clear();
        if (document.DocumentElement?.SelectSingleNode(NodeName) is XmlElement node)
        {
            foreach (XmlElement item in node.SelectNodes("event")!.OfType<XmlElement>())
            {
                MyCalendarJsonEvent? e = MyCalendarJsonEvent.FromJson(item.InnerText);
                if (e != null) _events.Add(e);
            }
        }
        Rebuild();
    }
}
