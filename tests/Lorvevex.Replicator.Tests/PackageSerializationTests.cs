/*
 * Checks that a ReplicationPackage round-trips through ReplicationBinaryFormatter with its scalar
 * fields and its loaded events. One event row is inserted into ReplicationPackageEvents in the
 * fixture's database, and the package's event collection is loaded from that row in its base form.
 * The package is serialized with a formatter created for the package. It is then deserialized with
 * a new formatter created from an array holding the package. Both formatters use a Persistence
 * streaming context.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.Serialization;
using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator.Serialization;
using Microsoft.ApplicationBlocks.Data;
using Xunit;

namespace Lorvevex.Replicator.Tests
{
    // One data access database at a time: the fixture names it by process.
    [Collection("Data access")]
    public class PackageSerializationTests : IClassFixture<DataAccessFixture>
    {
        private readonly DataAccessFixture _db;

        public PackageSerializationTests(DataAccessFixture Fixture)
        {
            this._db = Fixture;
        }

        [Fact]
        public void PackageSerializedByTheReplicationBinaryFormatterReadsBackEqual()
        {
            ReplicationPackage package = new ReplicationPackage();
            package.PublishServer = this._db.SavedPublishServer();
            package.PackageID = Guid.NewGuid();
            package.SequenceKey = "k";
            package.SequenceNumber = 42;
            package.FamilyId = Guid.NewGuid();
            package.QueueSetName = "Docs";
            package.Classification = new Brabefen.Replicator.Entities.Classification();
            // One event of the package as the matching leaves it, read in its base form.
            Guid eventId = Guid.NewGuid();
            // The row uses eventId for both EventID and OriginEventID, ties PackageID to the
            // package and VirtualServerID to the publish server's ID, and fixes the other columns.
            SqlHelper.ExecuteNonQuery(this._db.Database.Connection, CommandType.Text,
                "INSERT INTO ReplicationPackageEvents (EventID, PackageID, VirtualServerID, Event, SubEvent, Description, SequenceNumber, Status, StatusDate, StatusMessage, ErrorDetails, OriginEventID, OriginEventCaptureTime, OriginWebApplication, RetryCount, RetryStartDate) " +
                "VALUES (@Event, @Package, @Id, 3, 0, 'Item updated', 1, 0, getutcdate(), '', '', @Event, getutcdate(), '', 0, getutcdate())",
                new SqlParameter("@Event", eventId), new SqlParameter("@Package", package.PackageID), new SqlParameter("@Id", package.PublishServer.ID));
            package.OnlyBaseEventTypes = true;
            package.Events = new ReplicationPackageEventCollection(this._db.Replicator, this._db.Database, package, false);

            // Loaded before writing, as the building has them; GetObjectData writes the collection as it stands.
            Assert.Equal(1, package.Events.Count);

            // As ReplicationQueueItem writes the package and ReplicationPackage reads it back.
            IFormatter formatter = ReplicationBinaryFormatter.Create(package);
            // Both formatters get the same Persistence context, so writing and reading see the
            // same streaming state.
            formatter.Context = new StreamingContext(StreamingContextStates.Persistence);
            MemoryStream stream = new MemoryStream();
            formatter.Serialize(stream, package);
            // The stream is rewound so deserialization starts at the first written byte.
            stream.Position = 0;
            formatter = ReplicationBinaryFormatter.Create(new object[] { package });
            formatter.Context = new StreamingContext(StreamingContextStates.Persistence);
            ReplicationPackage read = (ReplicationPackage)formatter.Deserialize(stream);

            Assert.Equal(package.PackageID, read.PackageID);
            Assert.Equal("k", read.SequenceKey);
            Assert.Equal(42, read.SequenceNumber);
            Assert.Equal(package.FamilyId, read.FamilyId);
            Assert.Equal("Docs", read.QueueSetName);
            // The one loaded event comes back, identified by the EventID of the inserted row.
            Assert.Equal(1, read.Events.Count);
            Assert.Equal(eventId, read.Events[0].EventID);
        }
    }
}
