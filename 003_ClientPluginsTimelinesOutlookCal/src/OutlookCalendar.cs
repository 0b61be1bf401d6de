/*
 * Holds the name, color and Outlook id of one calendar to import.
 */
namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendar
{
	public string? Name { get; set; }
	public int Color { get; set; }
	public string? OutlookCalendarId { get; set; }
}
