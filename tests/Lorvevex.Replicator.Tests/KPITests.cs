/*
 * Tests the licence, package ETA and paused connection KPI checks. GivenLicenseKPI overrides the
 * protected LicenseInfo, so LicenseKPI evaluates whatever licence a test assigns. licenceStatus
 * builds such a licence with expiry dates offset from now and returns the status from Evaluate.
 * The export and import test writes one KPI's settings into an XmlDocument, then reads them into a
 * fresh instance through a namespace manager bound to the Rep prefix.
 */
using System;
using System.Collections;
using System.Xml;
using Brabefen.KPI;
using Brabefen.KPI.Common;
using Brabefen.KPI.Contracts.Configuration;
using Brabefen.Licensing.LicenseServer.Service;
using Brabefen.Replicator.Interfaces;
using Brabefen.Replicator.KPI;
using Xunit;

namespace Lorvevex.Replicator.Tests
{
    /// <summary>A licence check reading the licence it was given, as the replicator's reads the farm's.</summary>
    public class GivenLicenseKPI : LicenseKPI
    {
        public LicenseInfo Given { get; set; }

        /// <summary>
        /// Evaluate reads the licence through this property, so it gets Given as assigned, or null
        /// if a test never sets it.
        /// </summary>
        protected override LicenseInfo LicenseInfo
        {
            get { return Given; }
        }
    }

    public class KPITests
    {
        /// <summary>
        /// This URI is bound to the "Rep" prefix before ImportSettings reads the exported element.
        /// </summary>
        private const string NS = "http://www.lorvevex.com/Schemas/Replicator/3.0";

        /// <summary>
        /// daysLeft and maintenanceDaysLeft are days from the current UTC time, and window becomes
        /// ExpirationWindow. The predicate passed to Evaluate accepts every argument.
        /// </summary>
        private static KPIStatus licenceStatus(LicenseStatus status, int daysLeft, int maintenanceDaysLeft, LicenseMode mode, int window)
        {
            GivenLicenseKPI kpi = new GivenLicenseKPI { LicenseEvaluationMode = mode, ExpirationWindow = window };
            kpi.Given = new LicenseInfo
            {
                Status = status,
                Type = LicenseType.Subscription,
                LicenseExpiration = DateTime.UtcNow.AddDays(daysLeft),
                MaintenanceExpiration = DateTime.UtcNow.AddDays(maintenanceDaysLeft)
            };
            return kpi.Evaluate(k => true).Status;
        }

        [Fact]
        public void LicenceCheckFailsEndedOrDisabledLicencesAndWarnsWithinTheWindow()
        {
            // Traces with a 3-day window: 10 days left gives Pass, 2 days left falls inside the
            // window and gives Warning, and -1 means already ended and gives Fail. A Disabled
            // licence fails even with 10 days left.
            Assert.Equal(KPIStatus.Pass, licenceStatus(LicenseStatus.OK, 10, 100, LicenseMode.LicenseExpiry, 3));
            Assert.Equal(KPIStatus.Warning, licenceStatus(LicenseStatus.OK, 2, 100, LicenseMode.LicenseExpiry, 3));
            Assert.Equal(KPIStatus.Fail, licenceStatus(LicenseStatus.OK, -1, 100, LicenseMode.LicenseExpiry, 3));
            Assert.Equal(KPIStatus.Fail, licenceStatus(LicenseStatus.Disabled, 10, 100, LicenseMode.LicenseExpiry, 3));
            // The maintenance check reads the maintenance end, not the licence's.
            Assert.Equal(KPIStatus.Warning, licenceStatus(LicenseStatus.OK, 100, 20, LicenseMode.LicenseMaintenance, 30));
        }

        [Fact]
        public void PackageEtaCheckShowsItsNameAndDescriptionAsText()
        {
            ReplicationConnectionPackageETAKPI kpi = new ReplicationConnectionPackageETAKPI();

            // These are the exact strings that Name and Description return for this check.
            Assert.Equal("Replication connection package eta KPI name", kpi.Name);
            Assert.Equal("Replication connection package eta KPI description", kpi.Description);
        }

        /// <summary>
        /// A replicator check's own settings (the connection it watches) travel with the KPI
        /// settings export and come back on import, as the stock KPI sets are built by import.
        /// </summary>
        [Fact]
        public void ConnectionCheckSettingsSurviveExportAndImport()
        {
            ReplicationConnectionPausedKPI kpi = new ReplicationConnectionPausedKPI { ConnectionName = "Branch office", ReplicationDirection = ReplicationDirection.Inbound, URL = "http://portal" };

            XmlDocument doc = new XmlDocument();
            // ExportSettings returns a node, which becomes the document element. An empty
            // Hashtable is passed with it.
            doc.AppendChild(kpi.ExportSettings(doc, new Hashtable()));
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("Rep", NS);

            ReplicationConnectionPausedKPI imported = new ReplicationConnectionPausedKPI();
            // The import reads from the document element that the export produced, into a new KPI
            // with default settings.
            imported.ImportSettings(ns, doc.DocumentElement, new Hashtable());

            Assert.Equal("Branch office", imported.ConnectionName);
            Assert.Equal(ReplicationDirection.Inbound, imported.ReplicationDirection);
            Assert.Equal("http://portal", imported.URL);
        }
    }
}
