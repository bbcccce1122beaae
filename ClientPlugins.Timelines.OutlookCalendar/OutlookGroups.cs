/*
 * Holds the groups used to classify calendar events: one per Outlook category plus a single
 * default group, which callers replace for each calendar with SetDefaultGroup. It maps Outlook
 * category color indices to colors and resolves an event's category string to a group. The default
 * group also sits in the list itself, so GetGroup can match it by DisplayName like any category
 * group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookGroups : List<Group>
{
    /// <summary>
    /// Null until SetDefaultGroup is first called.
    /// </summary>
    private Group defaultGroup;
    public Group? DefaultGroup => defaultGroup;

    /// <summary>
    /// Removes the previous default from the list, if it is there, and appends the new one. The
    /// list therefore holds only the latest default, and that default can be found by name lookup.
    /// On the first call the old value is null, so nothing is removed.
    /// </summary>
    public void SetDefaultGroup(Group defaultGroup)
    {
        if (Contains(this.defaultGroup)) Remove(this.defaultGroup);
        this.defaultGroup = defaultGroup;
        this.Add(this.defaultGroup);
    }

    /// <summary>
    /// Converts an Outlook color index from 0 to 25 into a color built from three table values. Any
    /// other index throws ArgumentOutOfRangeException, and callers that do not catch it stop there.
    /// </summary>
    public static int MapOutlookColorToColor(int outlookColor)
    {
        return outlookColor switch
        {
            0 => ColorHelper.RgbValuesToColor((byte)ResourceData.GetInt(4), (byte)ResourceData.GetInt(5), (byte)ResourceData.GetInt(6)),
            1 => ColorHelper.RgbValuesToColor((byte)ResourceData.GetInt(7), (byte)ResourceData.GetInt(8), (byte)ResourceData.GetInt(9)),
            2 => ColorHelper.RgbValuesToColor((byte)ResourceData.GetInt(10), (byte)ResourceData.GetInt(11), (byte)ResourceData.GetInt(12)),
            3 => ColorHelper.RgbValuesToColor((byte)ResourceData.GetInt(13), (byte)ResourceData.GetInt(14), (byte)ResourceData.GetInt(15)),
            4 => ColorHelper.RgbValuesToColor((byte)ResourceData.GetInt(16), (byte)ResourceData.GetInt(17), (byte)ResourceData.GetInt(18)),
            5 => ColorHelper.RgbValuesToColor((byte)ResourceData.GetInt(19), (byte)ResourceData.GetInt(20), (byte)ResourceData.GetInt(21)),
            6 => ColorHelper.RgbValuesToColor((byte)ResourceData.GetInt(22), (byte)ResourceData.GetInt(23), (byte)ResourceData.GetInt(24)),
            7 => ColorHelper.RgbValuesToColor((byte)ResourceData.GetInt(25), (byte)ResourceData.GetInt(26), (byte)ResourceData.GetInt(27)),
            8 => ColorHelper.RgbValuesToColor((byte)ResourceData.GetInt(28), (byte)ResourceData.GetInt(29), (byte)ResourceData.GetInt(30)),
            9 => ColorHelper.RgbValuesToColor((byte)ResourceData.GetInt(31), (byte)ResourceData.GetInt(8), (byte)ResourceData.GetInt(32)),
            10 => ColorHelper.RgbValuesToColor((byte)ResourceData.GetInt(33), (byte)ResourceData.GetInt(34), (byte)ResourceData.GetInt(35)),
            11 => ColorHelper.RgbValuesToColor((byte)ResourceData.GetInt(33), (byte)ResourceData.GetInt(36), (byte)ResourceData.GetInt(23)),
            12 => ColorHelper.RgbValuesToColor((byte)ResourceData.GetInt(37), (byte)ResourceData.GetInt(38), (byte)ResourceData.GetInt(39)),
            13 => ColorHelper.RgbValuesToColor((byte)ResourceData.GetInt(40), (byte)ResourceData.GetInt(40), (byte)ResourceData.GetInt(40)),
            14 => ColorHelper.RgbValuesToColor((byte)ResourceData.GetInt(41), (byte)ResourceData.GetInt(41), (byte)ResourceData.GetInt(41)),
            15 => ColorHelper.RgbValuesToColor((byte)ResourceData.GetInt(42), (byte)ResourceData.GetInt(42), (byte)ResourceData.GetInt(42)),
            16 => ColorHelper.RgbValuesToColor((byte)ResourceData.GetInt(43), (byte)ResourceData.GetInt(44), (byte)ResourceData.GetInt(45)),
            17 => ColorHelper.RgbValuesToColor((byte)ResourceData.GetInt(32), (byte)ResourceData.GetInt(46), (byte)ResourceData.GetInt(47)),
            18 => ColorHelper.RgbValuesToColor((byte)ResourceData.GetInt(48), (byte)ResourceData.GetInt(49), (byte)ResourceData.GetInt(50)),
            19 => ColorHelper.RgbValuesToColor((byte)ResourceData.GetInt(51), (byte)ResourceData.GetInt(52), (byte)ResourceData.GetInt(3)),
            20 => ColorHelper.RgbValuesToColor((byte)ResourceData.GetInt(53), (byte)ResourceData.GetInt(15), (byte)ResourceData.GetInt(54)),
            21 => ColorHelper.RgbValuesToColor((byte)ResourceData.GetInt(55), (byte)ResourceData.GetInt(56), (byte)ResourceData.GetInt(57)),
            22 => ColorHelper.RgbValuesToColor((byte)ResourceData.GetInt(58), (byte)ResourceData.GetInt(59), (byte)ResourceData.GetInt(60)),
            23 => ColorHelper.RgbValuesToColor((byte)ResourceData.GetInt(61), (byte)ResourceData.GetInt(62), (byte)ResourceData.GetInt(63)),
            24 => ColorHelper.RgbValuesToColor((byte)ResourceData.GetInt(64), (byte)ResourceData.GetInt(65), (byte)ResourceData.GetInt(66)),
            25 => ColorHelper.RgbValuesToColor((byte)ResourceData.GetInt(67), (byte)ResourceData.GetInt(68), (byte)ResourceData.GetInt(37)),
            _ => throw new ArgumentOutOfRangeException(nameof(outlookColor))
        };
    }

    /// <summary>
    /// Throws a plain Exception when no default has been set, and returns the default for a null or
    /// empty string. Otherwise it takes the first comma-separated entry, trimmed, so "Travel,
    /// Client" becomes "Travel". That name is matched against DisplayName with a case-sensitive
    /// comparison in list order, and the first hit is returned. If nothing matches, the default
    /// group is returned.
    /// </summary>
    public Group GetGroup(string? categories)
    {
        if (DefaultGroup == null) throw new Exception("Default group not found");
        if (string.IsNullOrEmpty(categories)) return DefaultGroup;
        var category = categories.Split(',').First().Trim();
        var group = this.FirstOrDefault(a => a.DisplayName == category);
        return group ?? DefaultGroup;
    }
}
