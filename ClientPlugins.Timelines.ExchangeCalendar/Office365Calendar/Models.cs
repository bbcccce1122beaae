/*
 * Data classes for calendars and events read from Microsoft Graph JSON with System.Text.Json,
 * where JsonPropertyName maps the JSON names that differ from the property names, plus the
 * checkable item the wizard lists for each calendar.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json.Serialization;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar.Models
{
    /// <summary>An event of a calendar view, as Microsoft Graph returns it.</summary>
    public class CalendarItem
    {
        public string Id { get; set; }
        public string Subject { get; set; }
        public bool IsAllDay { get; set; }
        public DateTimeTimeZone Start { get; set; }
        public DateTimeTimeZone End { get; set; }
        public Location Location { get; set; }
        public List<string> Categories { get; set; }
    }

    public class DateTimeTimeZone
    {
        /// <summary>
        /// The clock time carries no offset of its own and is only meaningful together with the
        /// TimeZone name beside it.
        /// </summary>
        public DateTime DateTime { get; set; }
        public string TimeZone { get; set; }
    }

    public class Location
    {
        public string DisplayName { get; set; }
    }

    public class CalendarItemTimes
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
    }
}

namespace ManicTime.Office365Calendar
{
    public class Office365CalendarData
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Holds the calendar's hexColor text exactly as sent.
        /// </summary>
        [JsonPropertyName("hexColor")]
        public string Color { get; set; }
        [JsonPropertyName("isDefaultCalendar")]
        public bool IsDefault { get; set; }
    }

    public class Office365TimeZone
    {
        [JsonPropertyName("value")]
        public string TimeZone { get; set; }
    }

    public class CalendarWithItems
    {
        /// <summary>
        /// Pairs one calendar with the events read for it; both are fixed once built.
        /// </summary>
        public CalendarWithItems(Office365CalendarData calendarData, CalendarItem[] items)
        {
            CalendarData = calendarData;
            Items = items;
        }

        public Office365CalendarData CalendarData { get; }
        public CalendarItem[] Items { get; }
    }
}

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarViewModelItem : INotifyPropertyChanged
    {
        private bool isChecked;

        public string Id { get; set; }
        public string Name { get; set; }

        public bool IsChecked
        {
            get => isChecked;
            set
            {
                // PropertyChanged fires only on a real change, and it starts as an empty delegate
                // so it is never null when raised.
                if (isChecked == value) return;
                isChecked = value;
                PropertyChanged(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        /// <summary>
        /// Setting CalendarColor raises no change notification.
        /// </summary>
        public System.Windows.Media.Color CalendarColor { get; set; }

        public event PropertyChangedEventHandler PropertyChanged = delegate { };
    }
}
