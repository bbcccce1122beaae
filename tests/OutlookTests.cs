using System;
using System.Linq;
using ClientPlugins.Timelines.OutlookCalendar;
using Example;
using Finkit.ManicTime.Plugins.Groups;
using Xunit;

namespace Tests
{
    public class OutlookTests
    {
        private readonly PluginHost host = new PluginHost();

        [Fact]
        public void PluginRegistersItsTimelineAndSourceType() =>
            GoogleTests.AssertTypeListed(host, OutlookCalendarPlugin.TimelineTypeName, "AddOutlookCalendarSourceTimelineViewModel", "OutlookCalendarDayViewLoader", "OutlookCalendarActivityFetcher");

        [Fact]
        public void DayViewLoaderReportsEachUnreachableTimelineAndGoesOn()
        {
            var first = host.Registry.Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.TimelineTypeName);
            var second = host.Registry.Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.TimelineTypeName);
            var reports = GoogleTests.LoadDay(host, OutlookCalendarPlugin.TimelineTypeName, first, second);

            // Reports come one per timeline, in the order given, each with a null result and an
            // error.
            Assert.Equal(new[] { first, second }, reports.Select(report => report.Results.Keys.Single()));
            Assert.All(reports, report => Assert.Null(report.Results.Values.Single()));
            Assert.All(reports, report => Assert.NotNull(report.Error));
        }

        private static Group NewGroup(string name) => new Group { DisplayName = name };

        [Fact]
        public void GroupsFallBackToTheLatestDefault()
        {
            var groups = new OutlookGroups { NewGroup("Work") };
            // Without a default group even an exact name match throws, and Assert.Throws requires
            // exactly the Exception type.
            Assert.Throws<Exception>(() => groups.GetGroup("Work"));

            var firstDefault = NewGroup("Calendar A");
            var secondDefault = NewGroup("Calendar B");
            groups.SetDefaultGroup(firstDefault);
            // The second default replaces the first, which then leaves the collection.
            groups.SetDefaultGroup(secondDefault);

            Assert.DoesNotContain(firstDefault, groups);
            Assert.Same(secondDefault, groups.GetGroup(null));
            Assert.Same(secondDefault, groups.GetGroup("Travel"));
            // A null name, an unknown name and a name differing only in case all fall to the
            // default, so matching is case-sensitive.
            Assert.Same(secondDefault, groups.GetGroup("work"));
        }

        [Fact]
        public void OnlyTheFirstCategoryMatches()
        {
            var groups = new OutlookGroups { NewGroup("Work"), NewGroup("Travel") };
            groups.SetDefaultGroup(NewGroup("Calendar"));

            // Only the first comma-separated category, trimmed, is matched, so "Home, Travel" gets
            // the default even though Travel is a group.
            Assert.Equal("Work", groups.GetGroup(" Work , Travel").DisplayName);
            Assert.Equal("Calendar", groups.GetGroup("Home, Travel").DisplayName);
        }

        [Fact]
        public void CategoryColourOutsideTheTableThrows()
        {
            // Values just past either end of the table throw instead of falling back.
            Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
            Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(-1));
        }
    }
}
