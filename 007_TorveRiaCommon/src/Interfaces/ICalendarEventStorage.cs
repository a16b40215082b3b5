/*
 * Holds calendar events next to an Ical.Net calendar and a separate blackout event, supports
 * adding, removing, clearing and replacing an old event with a new one, and writes or reads them
 * through an XmlDocument.
 */
using Ical.Net;
using TorveRia.Common.Calendar;
using System.Collections.Generic;
using System.Xml;

namespace TorveRia.Common.Interfaces;

public interface ICalendarEventStorage
{
    Ical.Net.Calendar Calendar { get; }
	ICollection<MyCalendarJsonEvent> Events { get; }
	MyCalendarJsonEvent BlackoutCalendarJsonEvent { get; }
	void AddEvent(MyCalendarJsonEvent calendarEvent);
	void Remove(MyCalendarJsonEvent calendarEvent);
	void Clear();
	void Update(MyCalendarJsonEvent oldEvent, MyCalendarJsonEvent newEvent);
	void SaveToXml(XmlDocument document);
	void LoadFromXml(XmlDocument document);
}
