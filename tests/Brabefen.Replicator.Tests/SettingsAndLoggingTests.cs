/*
 * Checks how replicator settings are read from XML and how an exception is logged. The first test
 * passes a section to ReplicatorConfigurationHandler.Create; the second writes EventSettings out
 * through its XML property and reads them back with LoadSettings. The third attaches a listener to
 * the static execution trace source, logs through ReplicatorException, and restores the source's
 * listeners and level afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Brabefen.Replicator;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Utilities.Settings;
using Xunit;

namespace Brabefen.Replicator.Tests
{
    public class SettingsAndLoggingTests
    {
        [Fact]
        public void ReplicatorSectionIsReadFromXml()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(
                "<Replicator>" +
                "  <General MatchEventInterval='1234' MinProcessTime='99999' QueueItemExtension='.rq' />" +
                "  <Unknown Value='1' />" +
                "</Replicator>");

            // Only the section node is given, with both other arguments null; reading must also
            // succeed with the unknown element in the section.
            ReplicatorSettings settings = (ReplicatorSettings)new ReplicatorConfigurationHandler().Create(null, null, doc.DocumentElement);

            Assert.Equal(1234, settings.GeneralSettings.MatchEventInterval);
            Assert.Equal(".rq", settings.GeneralSettings.QueueItemExtension);
            // Read values go through ValidateSettings: MinProcessTime is held to at most 30000.
            Assert.Equal(30000, settings.GeneralSettings.MinProcessTime);
            // A group the section leaves out keeps its defaults.
            Assert.NotNull(settings.ServiceSettings);
        }

        [Fact]
        public void EventSettingsWithABaseEventReadBackWithEveryEvent()
        {
            // As a map with ignored conflicts holds them, and as an inheriting map copies them through XML.
            EventSettings settings = new EventSettings();
            settings.AddIgnoreConflicts();
            settings.Add(new ReplicationEvent("ListItemAdd", 0));
            settings.Add(new ReplicationEvent("ListItemUpdate", 1));

            // AddIgnoreConflicts was called before the two events were added, so the event it adds
            // is expected first, ahead of both, and LoadSettings must keep that order.
            EventSettings read = EventSettings.LoadSettings(settings.XML);

            Assert.Equal(new[] { "Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent", "ListItemAdd", "ListItemUpdate" },
                read.ReplicationEvents.Select(e => e.EventName));
        }

        [Fact]
        public void LoggedExceptionReachesTheTraceWithAreaMessageAndStack()
        {
            StringWriter trace = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(trace);
            // The trace source is static and shared by other tests, so its switch level is saved
            // here, and the finally block restores it and removes the listener.
            SourceLevels level = GeneralSettings.ExecutionTraceSource.Switch.Level;
            GeneralSettings.ExecutionTraceSource.Listeners.Add(listener);
            GeneralSettings.ExecutionTraceSource.Switch.Level = SourceLevels.All;
            try
            {
                Exception thrown;
                // Thrown and caught, so the exception carries a stack trace naming this test
                // method, which the last assertion looks for.
                try { throw new InvalidOperationException("queue item is missing"); }
                catch (Exception ex) { thrown = ex; }

                ReplicatorException.LogException(thrown, "ReplicationQueue::Process");
                // Flushed, so output the listener buffered reaches the StringWriter before it is
                // read.
                listener.Flush();
            }
            finally
            {
                GeneralSettings.ExecutionTraceSource.Listeners.Remove(listener);
                GeneralSettings.ExecutionTraceSource.Switch.Level = level;
            }

            string logged = trace.ToString();
            Assert.Contains("Event Log Entry", logged);
            Assert.Contains("ReplicationQueue::Process", logged);
            Assert.Contains("queue item is missing", logged);
            Assert.Contains("Stack trace:", logged);
            Assert.Contains(nameof(LoggedExceptionReachesTheTraceWithAreaMessageAndStack), logged);
        }
    }
}
