using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
    /// <summary>
    /// The source type and the timeline type use the same string. Code that tells them apart must
    /// not rely on the value.
    /// </summary>
    public const string SourceTypeName = "ManicTime/GoogleCalendar";
    public const string TimelineTypeName = "ManicTime/GoogleCalendar";
    const string cultureProperty = "ManicTime.Plugin.GoogleCalendar.Name";
}
