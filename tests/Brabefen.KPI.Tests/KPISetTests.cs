/*
 * Tests how KPISet combines its children, how its alert triggers send, and how its settings export
 * and import. Each child is a FixedStatusKPI, whose Evaluate reports a status set by hand through
 * Measured, so a test decides exactly what the set combines and can change it between evaluations.
 * RecordingChannel keeps every resultant it is asked to send, which lets the trigger tests count
 * sends over repeated Evaluate calls on one set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using Brabefen.KPI;
using Brabefen.KPI.Alerts.Channels;
using Brabefen.KPI.Alerts.Triggers;
using Brabefen.KPI.Resultant;
using Brabefen.KPI.Utilities;
using Xunit;

namespace Brabefen.KPI.Tests
{
    /// <summary>A KPI whose evaluation reports the status it was given, as the product's KPIs report what they measure.</summary>
    public class FixedStatusKPI : KPIBase
    {
        public KPIStatus Measured { get; set; }

        /// <summary>
        /// Measured is copied into the protected status field before internalEvaluate runs. The
        /// resultant is built after that, from Status and ResultExpiry rather than from Measured,
        /// so whatever internalEvaluate does to them is what the set receives.
        /// </summary>
        public override IKPIResultant Evaluate(Predicate<IKPI> shouldEvaluate)
        {
            _KPIStatus = Measured;
            internalEvaluate();
            return new KPIResultantType1(Name, Id, Status, string.Empty, EvaluationLocation, ResultExpiry);
        }
    }

    public class RecordingChannel : KPIAlertChannelBase
    {
        /// <summary>
        /// Appended to in send order; the tests read its count and entries directly.
        /// </summary>
        public readonly List<IKPIResultant> Sent = new List<IKPIResultant>();

        public override void SendAlert(IKPIResultant KPIResult)
        {
            Sent.Add(KPIResult);
        }
    }

    public class KPISetTests
    {
        /// <summary>
        /// The exported settings are read back through a namespace manager that binds the prefix
        /// Rep to this namespace.
        /// </summary>
        private const string NS = "http://www.lorvevex.com/Schemas/Replicator/3.0";

        private static FixedStatusKPI kpi(string name, KPIStatus status)
        {
            return new FixedStatusKPI { Name = name, Measured = status };
        }

        [Fact]
        public void WorstChildStatusWinsAndFailsCountAsWarningsWhenAsked()
        {
            KPISet set = new KPISet { Name = "Farm" };
            set.Add(kpi("Disk", KPIStatus.Pass));
            set.Add(kpi("Service", KPIStatus.Warning));
            FixedStatusKPI db = kpi("Database", KPIStatus.Fail);
            set.Add(db);

            // Pass, Warning and Fail children give Fail, the worst child status.
            Assert.Equal(KPIStatus.Fail, set.Evaluate(k => true).Status);

            db.TreatFailsAsWarnings = true;
            // With TreatFailsAsWarnings set on the failing child, the set status drops to Warning,
            // the worst one left.
            Assert.Equal(KPIStatus.Warning, set.Evaluate(k => true).Status);
        }

        [Fact]
        public void DisabledKpiIsLeftOutOfTheSetInsteadOfPassing()
        {
            KPISet set = new KPISet { Name = "Farm" };
            FixedStatusKPI disk = kpi("Disk", KPIStatus.Fail);
            disk.Enabled = false;
            set.Add(disk);

            // A disabled child gets no entry in the set's resultant, so the indexer returns null,
            // and its own Status stays Unknown rather than the Fail it would measure.
            Assert.Null(((KPIResultantSet)set.Evaluate(k => true))[disk.Id]);
            Assert.Equal(KPIStatus.Unknown, disk.Status);
        }

        [Fact]
        public void ExpiredChildResultFailsTheSet()
        {
            KPISet set = new KPISet { Name = "Farm" };
            set.Add(kpi("Disk", KPIStatus.Pass));
            FixedStatusKPI stale = kpi("Service", KPIStatus.Pass);
            // A negative expiry leaves this child's result already expired when it is evaluated.
            stale.MinutesUntilExpiry = -5;
            set.Add(stale);

            IKPIResultant result = set.Evaluate(k => true);

            Assert.True(result.IsExpired);
            // Both children pass, yet the expired child makes the set resultant expired and Fail.
            Assert.Equal(KPIStatus.Fail, result.Status);
        }

        [Fact]
        public void StateChangeTriggerSendsThroughItsChannelOnlyWhenTheStateChanges()
        {
            KPISet set = new KPISet { Name = "Farm" };
            FixedStatusKPI disk = kpi("Disk", KPIStatus.Pass);
            set.Add(disk);
            RecordingChannel channel = new RecordingChannel { Name = "Log" };
            KPIAlertChannelCollection channels = new KPIAlertChannelCollection();
            channels.Add(channel);
            // The trigger watches only the disk's Id and fires on a move to Fail. Here the
            // channels go in as a collection; the always-send test assigns a single channel to the
            // same property.
            set.KPIAlertTriggers.Add(new StateChangeKPIAlertTrigger { Name = "ToFail", KpiId = disk.Id, NewState = "Fail", KPIAlertChannels = channels });

            set.Evaluate(k => true);
            set.Evaluate(k => true);
            // Two evaluations that both stay at Pass: no change of state, so nothing is sent.
            Assert.Empty(channel.Sent);

            disk.Measured = KPIStatus.Fail;
            set.Evaluate(k => true);

            // A single send, and it carries the disk's own resultant, with the disk's Id and Fail,
            // not the set's.
            Assert.Single(channel.Sent);
            Assert.Equal(disk.Id, channel.Sent[0].Id);
            Assert.Equal(KPIStatus.Fail, channel.Sent[0].Status);
        }

        [Fact]
        public void AlwaysSendTriggerSendsOnEveryEvaluation()
        {
            KPISet set = new KPISet { Name = "Farm" };
            FixedStatusKPI disk = kpi("Disk", KPIStatus.Pass);
            set.Add(disk);
            RecordingChannel channel = new RecordingChannel { Name = "Log" };
            set.KPIAlertTriggers.Add(new AlwaysSendKPIAlertTrigger { Name = "Always", KpiId = disk.Id, KPIAlertChannels = channel });

            set.Evaluate(k => true);
            set.Evaluate(k => true);

            // With no change of state at all, each of the two evaluations still sends once.
            Assert.Equal(2, channel.Sent.Count);
        }

        [Fact]
        public void SettingsExportedAndImportedBackRebuildTheSet()
        {
            KPISet set = new KPISet { Name = "Farm", Recommendation = "Check the farm", OwnerId = Guid.NewGuid().ToString() };
            FixedStatusKPI disk = kpi("Disk", KPIStatus.Pass);
            disk.OwnerId = set.OwnerId;
            disk.MinutesUntilExpiry = 30;
            disk.TreatFailsAsWarnings = true;
            set.Add(disk);
            // NewState holds a comma-separated list of states, which must come back as the same
            // string.
            set.KPIAlertTriggers.Add(new StateChangeKPIAlertTrigger { Name = "ToFail", KpiId = disk.Id, PreviousState = "Pass", NewState = "Fail,Warning" });

            XmlDocument doc = new XmlDocument();
            // The same empty Hashtable type goes to both ExportSettings and ImportSettings.
            doc.AppendChild(set.ExportSettings(doc, new Hashtable()));
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("Rep", NS);

            KPISet imported = new KPISet();
            imported.ImportSettings(ns, doc.DocumentElement, new Hashtable());

            Assert.Equal("Farm", imported.Name);
            Assert.Equal("Check the farm", imported.Recommendation);
            // The child is found again by its original Id and is again a FixedStatusKPI, so the
            // export keeps both the id and the concrete type.
            FixedStatusKPI child = Assert.IsType<FixedStatusKPI>(imported[disk.Id]);
            Assert.Equal("Disk", child.Name);
            Assert.Equal(30, child.MinutesUntilExpiry);
            Assert.True(child.TreatFailsAsWarnings);
            // The imported trigger is found through the KPI id it was attached to, and exactly one
            // must be there.
            StateChangeKPIAlertTrigger trigger = Assert.IsType<StateChangeKPIAlertTrigger>(Assert.Single(imported.KPIAlertTriggers.GetByKPIId(disk.Id)));
            Assert.Equal("Pass", trigger.PreviousState);
            Assert.Equal("Fail,Warning", trigger.NewState);
        }
    }
}
