/*
 * Events queue in memory and reach the events file only on WriteToFile. ReadEvents calls
 * WriteToFile before reading. Debug events are filtered by verboseLogging at the time they are
 * added.
 */
using System.IO;
using Xunit;

namespace LicenceServer.Tests
{
    public class LicenceEventLogTests
    {
        [Fact]
        public void EventsReachTheEventsFileAndDebugEventsOnlyWhenVerbose()
        {
            using (LicenceKey key = new LicenceKey())
            {
                LicenceEventLog.verboseLogging = false;
                LicenceEventLog.AddEvent("plain event");
                // Dropped at once because verbose logging is off; turning it on later does not
                // bring it back.
                LicenceEventLog.AddDebugEvent("quiet debug event");
                LicenceEventLog.WriteToFile();

                LicenceEventLog.verboseLogging = true;
                // Queued while verbose logging is on, so it is still written after the flag is
                // turned off.
                LicenceEventLog.AddDebugEvent("verbose debug event");
                LicenceEventLog.verboseLogging = false;

                string events = key.ReadEvents();
                Assert.Contains(" >> plain event", events);
                Assert.Contains(" >> verbose debug event", events);
                Assert.DoesNotContain("quiet debug event", events);
            }
        }

        [Fact]
        public void EventsThatCannotBeWrittenAreKeptForTheNextWrite()
        {
            using (LicenceKey key = new LicenceKey())
            {
                // A directory as the events path makes the write fail, and the event stays queued
                // until a later write succeeds.
                key.Set("events", Path.GetTempPath());
                LicenceEventLog.AddEvent("kept event");
                LicenceEventLog.WriteToFile();

                key.Set("events", key.EventsFile);
                Assert.Contains("kept event", key.ReadEvents());
            }
        }
    }
}
