using System;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// A hidden string table: it is not shipped with this build (see README), so every lookup fails.
    /// </summary>
    internal static class StringLookup
    {
        public static string Lookup(int id) =>
            throw new NotSupportedException($"String {id} is in a hidden table that is not shipped with this build.");
    }

    /// <summary>
    /// A hidden value table: it is not shipped with this build (see README), so every lookup fails.
    /// </summary>
    internal static class ResourceData
    {
        public static int GetInt(int id) =>
            throw new NotSupportedException($"Value {id} is in a hidden table that is not shipped with this build.");
    }
}
