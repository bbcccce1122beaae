/*
 * Reads appointments from Outlook through late-bound COM calls and turns them into Activity
 * objects for a from–to window, and lists the calendar folders that can be read. GetEvents
 * attaches to a running Outlook instance or starts one, and turns Outlook categories into groups.
 * For each requested calendar it then opens the folder, filters its items to the window with
 * recurrences expanded, and clips each match to the window. Every COM member access goes through
 * Invoke, which uses Type.InvokeMember. COM objects are released with Marshal.ReleaseComObject
 * once the code is done with them, and the application object is released in a finally block.
 * GetAllCalendarFolders starts an instance and recurses through the folder tree with
 * GetWholeCalendar.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.OutlookCalendar;

public static class OutlookCalendarImporter
{
    /// <summary>
    /// Returns one Activity per matching appointment, ordered by calendar and then by start time.
    /// With no calendars it returns an empty array. getNewGroup and getNewActivity are factories
    /// called once for each group and activity created. When useCategories is set, groups come from
    /// Outlook categories; otherwise they come from subjects, with a separate set for each
    /// calendar.
    /// </summary>
    public static Activity[] GetEvents(
        List<OutlookCalendar> outlookCalendars, 
        bool useCategories, 
        Func<Group> getNewGroup, 
        Func<Activity> getNewActivity, 
        DateTime from, 
        DateTime to,
        TimeSpan dayStartShift)
    {
        // Stays null if every way of getting the application fails, so the outer finally releases
        // it only when it was obtained.
        object? applicationObj = null;
        try
        {
            try
            {
                try
                {
                    // Tries to attach to a running instance first.
                    applicationObj = MarshalEx.GetActiveObject("Outlook.Application");
                }
                catch (FileNotFoundException ex)
                {
                    // Any FileNotFoundException whose message lacks this code propagates. One that
                    // carries it is logged and the attach is retried once.
                    if (!ex.Message.Contains("80040100")) throw;
                    ApplicationLog.WriteError(ex);
                    applicationObj = MarshalEx.GetActiveObject("Outlook.Application");
                }
            }
            catch (COMException ex)
            {
                // Catches a COMException from either attach attempt, including the retry, because
                // the inner try is nested here. It then creates a new instance from the ProgID.
                ApplicationLog.WriteError(ex);
                applicationObj = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application")!);
            }
        
            // Kept for GetFolderFromID lookups on calendars that have an explicit id.
            var session = Invoke(applicationObj!, "Session", BindingFlags.GetProperty, Array.Empty<object>());
            var list = new List<Activity>();
            // Holds the category groups plus one default group, which SetDefaultGroup replaces for
            // each calendar.
            var outlookGroups = new OutlookGroups();
            var outlookNamespace = Invoke(applicationObj!, StringLookup.Lookup(12037), BindingFlags.InvokeMethod, new object[] { StringLookup.Lookup(12150) });
            IEnumerable? outlookCategories = null;
            // Reading categories is best effort. A COMException keeps any groups added so far, and
            // events whose category is not found fall back to the calendar group.
            try
            {
                outlookCategories = (IEnumerable)Invoke(outlookNamespace, "Categories", BindingFlags.GetProperty, Array.Empty<object>());
                foreach (var current in outlookCategories)
                {
                    var newGroup = getNewGroup();
                    newGroup.DisplayName = Invoke(current, "Name", BindingFlags.GetProperty, Array.Empty<object>()).ToString();
                    newGroup.DisplayKey = newGroup.DisplayName;
                    // Color indices outside 0–25 throw ArgumentOutOfRangeException. That is not a
                    // COMException, so it leaves GetEvents.
                    newGroup.Color = OutlookGroups.MapOutlookColorToColor((int)Invoke(current, "Color", BindingFlags.GetProperty, Array.Empty<object>()));
                    newGroup.SourceId = newGroup.DisplayName;
                    outlookGroups.Add(newGroup);
                    Marshal.ReleaseComObject(current);
                }
            }
            catch (COMException)
            {
            }
            finally
            {
                if (outlookCategories != null)
                    Marshal.ReleaseComObject(outlookCategories);
            }
            
            // Selects items that overlap the window: they start at or before to and end at or
            // after from.
            var filter = $"[Start] <= '{to.ToString(StringLookup.Lookup(12113))}' AND [End] >= '{from.ToString(StringLookup.Lookup(12113))}'";
            
            foreach (var item in outlookCalendars)
            {
                object folder;
                // A null id makes the folder come from a namespace call with a fixed argument.
                // Otherwise the folder is looked up by entry ID through the session.
                if (item.OutlookCalendarId == null)
                {
                    folder = Invoke(outlookNamespace, StringLookup.Lookup(11453), BindingFlags.InvokeMethod, ResourceData.GetInt(76));
                }
                else
                {
                    folder = Invoke(session, "GetFolderFromID", BindingFlags.InvokeMethod, item.OutlookCalendarId);
                }
                var calendarItemsWrapper = Invoke(folder, "Items", BindingFlags.InvokeMethod, null);
                var group = getNewGroup();
                group.Color = item.Color;
                group.DisplayName = item.Name;
                group.DisplayKey = group.DisplayName;
                group.SourceId = item.OutlookCalendarId;
            
                // Events in this calendar that match no category are put in this calendar's group.
                outlookGroups.SetDefaultGroup(group);
                // Sorting by Start, then setting IncludeRecurrences, then calling Restrict is the
                // order Outlook needs to return recurring appointments as separate occurrences.
                Invoke(calendarItemsWrapper, "Sort", BindingFlags.InvokeMethod, "[Start]", false);
                Invoke(calendarItemsWrapper, "IncludeRecurrences", BindingFlags.SetProperty, true);
                var eventsWrapper = Invoke(calendarItemsWrapper, "Restrict", BindingFlags.InvokeMethod, filter);
                // GetFirst and GetNext walk the restricted collection until they return null.
                object? eventWrapper = Invoke(eventsWrapper, "GetFirst", BindingFlags.InvokeMethod, null);
                // Keyed by the lowercased subject, so "Standup" and "standup" share one group
                // named after the first spelling seen. The dictionary is rebuilt for each
                // calendar.
                var subjectGroups = new Dictionary<string, Group>();
                while (eventWrapper != null)
                {
                    var startTime = (DateTime)Invoke(eventWrapper, "Start", BindingFlags.GetProperty, null);
                    var endTime = (DateTime)Invoke(eventWrapper, "End", BindingFlags.GetProperty, null);
                    var isAllDayEvent = (bool)Invoke(eventWrapper, "AllDayEvent", BindingFlags.GetProperty, null);
                    // A timed event must overlap the window and have a positive length, so
                    // zero-length events are dropped. An all-day event is kept when its start,
                    // converted with FromUnshiftedDateTime, is on or before the window's start
                    // date under dayStartShift.
                    if ((!isAllDayEvent && startTime <= to && endTime >= from && startTime < endTime)
                        || (isAllDayEvent && DateTimeHelper.FromUnshiftedDateTime(startTime) <= from.AsStartDate(dayStartShift)))
                    {
                        var subject = Invoke(eventWrapper, "Subject", BindingFlags.GetProperty, null).ToString();
                        var descriptionTitle = Invoke(eventWrapper, StringLookup.Lookup(11325), BindingFlags.GetProperty, null).ToString();
                        var location = Invoke(eventWrapper, "Location", BindingFlags.GetProperty, null).ToString();
                        var entryId = Invoke(eventWrapper, "EntryID", BindingFlags.GetProperty, null).ToString();
                        var descriptionBody = Invoke(eventWrapper, StringLookup.Lookup(11307), BindingFlags.GetProperty, null).ToString();
                        var activity = getNewActivity();
                        activity.SourceId = entryId;
                        // For example, subject "Review" and location "Room 4" give "Review (Room
                        // 4)". An empty location leaves just the subject.
                        activity.DisplayName = subject + (!string.IsNullOrEmpty(location) ? " (" + location + ")" : "");
                        var categories = Invoke(eventWrapper, "Categories", BindingFlags.GetProperty, null).ToString();
                        if (useCategories)
                        {
                            // GetGroup uses only the first comma-separated category.
                            activity.Group = outlookGroups.GetGroup(categories);
                        }
                        else
                        {
                            if (!subjectGroups.ContainsKey(subject.ToLower()))
                            {
                                var subGroup = getNewGroup();
                                subGroup.DisplayName = subject;
                                subGroup.DisplayKey = subGroup.DisplayName;
                                subGroup.Color = RandomColorGenerator.GetRandomColor(subject);
                                subGroup.SourceId = subject;
                                subjectGroups.Add(subject.ToLower(), subGroup);
                            }
                            activity.Group = subjectGroups[subject.ToLower()];
                        }
                        string description;
                        // A non-empty title gets a prefix from the lookup table, followed by a
                        // newline and the body when there is one. With no title the body alone is
                        // used, and with neither the description is empty.
                        if (!string.IsNullOrEmpty(descriptionTitle) || !string.IsNullOrEmpty(descriptionBody))
                        {
                            if (!string.IsNullOrEmpty(descriptionTitle))
                            {
                                description = !string.IsNullOrEmpty(descriptionBody)
                                    ? StringLookup.Lookup(11297) + descriptionTitle + Environment.NewLine + descriptionBody
                                    : StringLookup.Lookup(11297) + descriptionTitle;
                            }
                            else
                            {
                                description = descriptionBody;
                            }
                        }
                        else
                        {
                            description = "";
                        }
                        activity.TooltipDescription = description;
                        activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);
                        activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);
                        // All-day events cover the whole window and are marked inactive.
                        if (isAllDayEvent)
                        {
                            activity.StartTime = from;
                            activity.EndTime = to;
                            activity.IsActive = false;
                        }
                        else
                        {
                            // Timed events are clipped to the window. For example, with a window
                            // of 09:00–17:00, an event from 08:30 to 10:00 becomes 09:00–10:00.
                            activity.StartTime = from > startTime ? from : startTime;
                            activity.EndTime = to < endTime ? to : endTime;
                        }
                        list.Add(activity);
                    }
                    // Each item is released before the next one is fetched, so only one item
                    // wrapper is held at a time.
                    Marshal.ReleaseComObject(eventWrapper);
                    eventWrapper = Invoke(eventsWrapper, "GetNext", BindingFlags.InvokeMethod, null);
                }
                Marshal.ReleaseComObject(eventsWrapper);
                Marshal.ReleaseComObject(calendarItemsWrapper);
                Marshal.ReleaseComObject(folder);
            }
            Marshal.ReleaseComObject(outlookNamespace);
            Marshal.ReleaseComObject(session);
            return [.. list];
        }
        finally
        {
            if (applicationObj != null)
            {
                Marshal.ReleaseComObject(applicationObj);
            }
        }
    }

    /// <summary>
    /// Always creates a new application object rather than attaching to a running one. It throws
    /// InvalidOperationException when the ProgID is not registered. It returns calendar folders
    /// with slash-joined path names and entry IDs that GetFolderFromID accepts.
    /// </summary>
    public static List<OutlookCalendarFolder> GetAllCalendarFolders()
    {
        object? applicationObj = null;
        try
        {
            var outlookType = Type.GetTypeFromProgID("Outlook.Application");
            if (outlookType == null)
            {
                throw new InvalidOperationException("Outlook.Application ProgID not found. Ensure Microsoft Outlook is installed on this machine.");
            }
            
            applicationObj = Activator.CreateInstance(outlookType);
            var session = Invoke(applicationObj!, "Session", BindingFlags.GetProperty, Array.Empty<object>());
            
            var rootFolders = Invoke(session, StringLookup.Lookup(10811), BindingFlags.GetProperty, Array.Empty<object>());

            var result =  new List<OutlookCalendarFolder>();

            // Starts the recursion at level 0 with no parent name.
            GetWholeCalendar(result, "", rootFolders, 0);
            Marshal.ReleaseComObject(session);
            Marshal.ReleaseComObject(rootFolders);
            return result;
        }
        finally
        {
            if (applicationObj != null)
            {
                Marshal.ReleaseComObject(applicationObj);
            }
        }
    }

    /// <summary>
    /// Adds each folder whose DefaultItemType is 1 and recurses into its children. Calendar folders
    /// are searched at any depth, but other folders only at levels 0 and 1. For example, a
    /// non-calendar folder at level 2 is listed if it is a calendar, but its children are never
    /// visited.
    /// </summary>
    private static void GetWholeCalendar(List<OutlookCalendarFolder> calendarFolders, string parentName, object folders, int level)
    {
        object? subfolder = Invoke(folders, "GetFirst", BindingFlags.InvokeMethod, null);
        while (subfolder != null)
        {
            // A failure on one folder is logged and that folder is skipped. The finally block
            // still releases it and moves on, so its sibling folders are still read.
            try
            {
                var folderClass = (int)Invoke(subfolder, "DefaultItemType", BindingFlags.GetProperty, Array.Empty<object>());
                object? name = Invoke(subfolder, "Name", BindingFlags.GetProperty, Array.Empty<object>());
                if (folderClass == 1) // olAppointmentItem
                {
                    var currentFolder = new OutlookCalendarFolder()
                    {
                        Name = string.IsNullOrEmpty(parentName) ? name!.ToString() : parentName + @"/" + name?.ToString(),
                        Id = Invoke(subfolder, "EntryID", BindingFlags.GetProperty, Array.Empty<object>()).ToString()
                    };
                    calendarFolders.Add(currentFolder);
                }
                var subFolders = Invoke(subfolder, "Folders", BindingFlags.GetProperty, Array.Empty<object>());
                if (folderClass == 1 || level <= 1)
                {
                    var newParentName = string.IsNullOrEmpty(parentName) ? name!.ToString() : parentName + @"/" + name?.ToString();
                    GetWholeCalendar(calendarFolders, newParentName, subFolders, level + 1);
                }
                Marshal.ReleaseComObject(subFolders);
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
            finally
            {
                Marshal.ReleaseComObject(subfolder);
                subfolder = Invoke(folders, "GetNext", BindingFlags.InvokeMethod, null);
            }
        }
    }

    /// <summary>
    /// Late-bound member access on the COM object's runtime type. A null args means no arguments.
    /// The result is passed through unchecked, so GetFirst and GetNext can return null to end their
    /// loops.
    /// </summary>
    private static object Invoke(object target, string name, BindingFlags flags, params object?[]? args)
    {
        return target.GetType().InvokeMember(name, flags, null, target, args)!;
    }
}
