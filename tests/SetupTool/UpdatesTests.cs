/*
 * Checks that UpdatesMonitor.ParseInterval reads "Hour_12" as twelve hours and maps a day-based
 * value to six hours.
 */
using System;
using SetupTool.Updates;
using Xunit;

namespace Tests.SetupTool
{
    public class UpdatesTests
    {
        [Fact]
        public void IntervalsAreHoursAndAnythingElseIsSixHours()
        {
            Assert.Equal(TimeSpan.FromHours(12), UpdatesMonitor.ParseInterval("Hour_12"));
            // A day count is not read as days: one day yields six hours, not twenty-four.
            Assert.Equal(TimeSpan.FromHours(6), UpdatesMonitor.ParseInterval("Day_1"));
        }
    }
}
