/*
 * Round-trips replicator entities through ReplicationBinaryFormatter and through entity mappers.
 * Content types, list items and video renditions are written in the legacy form, which names the
 * earlier release's classes, and are read back with their values. The mapper tests serialize a
 * ControllerEvent into a Hashtable and deserialize it into a fresh event given the entity type.
 * The file also checks an archive configuration string and BitBucket reads interleaved with adds.
 */
using System.Collections;
using System.IO;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.EntityMappers;
using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator.Serialization;
using Xunit;

namespace Lorvevex.Replicator.Tests
{
    public class SerializationTests
    {
        [Fact]
        public void ContentTypeTravelsInTheLegacyFormWithItsFieldLinks()
        {
            ReplicatorContentTypeEntity contentType = new ReplicatorContentTypeEntity();
            contentType.EntityName = "Contract";
            contentType.Group = "Legal";
            MetadataLinkEntity link = new MetadataLinkEntity();
            link.EntityName = "Amount";
            link.Title = "Amount";
            link.Required = true;
            link.Xml = "<FieldRef Name=\"Amount\" Required=\"TRUE\" />";
            link.FieldInternalName = "Amount";
            // The content type carries exactly one field link, which Assert.Single later requires.
            contentType.MetadataLinks = new IMetadataLinkEntity[] { link };

            MemoryStream stream = new MemoryStream();
            // The bytes are decoded as UTF-8 only so the written type names can be searched as
            // text.
            ReplicationBinaryFormatter.Create().Serialize(stream, contentType);
            // The stream names the earlier release's classes, not the entity classes.
            string written = System.Text.Encoding.UTF8.GetString(stream.ToArray());
            Assert.Contains("Lorvevex.Replicator.Utilities.ContentType", written);
            Assert.Contains("Lorvevex.Replicator.Utilities.FieldLink", written);

            stream.Position = 0;
            // The result is cast to the interface, because the stream names the legacy class
            // rather than ReplicatorContentTypeEntity.
            IContentTypeEntity read = (IContentTypeEntity)ReplicationBinaryFormatter.Create().Deserialize(stream);
            Assert.Equal("Contract", read.EntityName);
            IMetadataLinkEntity readLink = Assert.Single(read.MetadataLinks);
            Assert.Equal("Amount", readLink.EntityName);
            Assert.True(readLink.Required);
            Assert.Equal("Amount", readLink.FieldInternalName);
        }

        [Fact]
        public void SocialDataSetAddArrivesWithItsEntries()
        {
            SocialDataEntity entry = new SocialDataEntity();
            entry.SPItemUrl = "http://farm/Lists/Shared/1_.000";
            SocialDataSetEntity set = new SocialDataSetEntity();
            set.OriginListName = "Shared";
            set.SocialDataEntities = new[] { entry };
            SocialDataSetAddEntityMapper mapper = new SocialDataSetAddEntityMapper();
            Hashtable fields = new Hashtable();
            // For an add, the entity travels in NewEntity, and Deserialize fills NewEntity of the
            // new event.
            mapper.Serialize(new ControllerEvent { NewEntity = set }, fields);

            ControllerEvent arrived = new ControllerEvent();
            mapper.Deserialize(arrived, fields, typeof(SocialDataSetEntity));

            SocialDataEntity read = Assert.Single(((SocialDataSetEntity)arrived.NewEntity).SocialDataEntities);
            Assert.Equal(entry.SPItemUrl, read.SPItemUrl);
        }

        [Fact]
        public void GroupDeleteArrivesWithTheDeletedGroup()
        {
            ReplicatorGroupEntity group = new ReplicatorGroupEntity();
            group.EntityName = "Project Members";
            GroupDeleteEntityMapper mapper = new GroupDeleteEntityMapper();
            Hashtable fields = new Hashtable();
            // For a delete, the group travels in OldEntity, and that is where it arrives.
            mapper.Serialize(new ControllerEvent { OldEntity = group }, fields);

            ControllerEvent arrived = new ControllerEvent();
            mapper.Deserialize(arrived, fields, typeof(ReplicatorGroupEntity));

            Assert.Equal("Project Members", ((IGroupEntity)arrived.OldEntity).EntityName);
        }

        [Fact]
        public void DocumentItemKeepsItsColumnMatchingInTheLegacyForm()
        {
            ReplicatorListItemEntity item = new ReplicatorListItemEntity();
            // A File item with column matching on is the case checked for the legacy form.
            item.Type = ListItemEntityType.File;
            item.UseColumnMatching = true;
            MemoryStream stream = new MemoryStream();
            ReplicationBinaryFormatter.Create().Serialize(stream, item);
            stream.Position = 0;
            Assert.True(((ReplicatorListItemEntity)ReplicationBinaryFormatter.Create().Deserialize(stream)).UseColumnMatching);
        }

        [Fact]
        public void ListItemKeepsItsCreationDateInTheLegacyForm()
        {
            ReplicatorListItemEntity item = new ReplicatorListItemEntity();
            // The date has whole seconds, so the comparison checks an exact round trip.
            item.Created = new System.DateTime(2020, 3, 4, 5, 6, 7);
            MemoryStream stream = new MemoryStream();
            ReplicationBinaryFormatter.Create().Serialize(stream, item);
            stream.Position = 0;
            Assert.Equal(item.Created, ((ReplicatorListItemEntity)ReplicationBinaryFormatter.Create().Deserialize(stream)).Created);
        }

        [Fact]
        public void VideoRenditionIsWrittenAsTheStoredDocSetRendition()
        {
            MemoryStream stream = new MemoryStream();
            ReplicationBinaryFormatter.Create().Serialize(stream, new VideoSetEntity.VideoRendition("h264", "HD"));
            stream.Position = 0;
            // A plain BinaryFormatter reads the stream, and the cast to the DocSet VideoRendition
            // shows the stream names that stored class.
            object read = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Deserialize(stream);
            Assert.Equal("HD", ((Lorvevex.Replicator.SharePointEntities.DocSet.VideoRendition)read).Label);
        }

        [Fact]
        public void SettingOnAnEmptyArchiveConfigurationIsKept()
        {
            Brabefen.Replicator.ArchiveEventLogging.Configurations.SFTPUploadEventLoggingConfiguration configuration =
                new Brabefen.Replicator.ArchiveEventLogging.Configurations.SFTPUploadEventLoggingConfiguration();
            // Setting Host on a freshly built configuration must appear as an attribute in the
            // configuration string.
            configuration.Host = "sftp.example.org";
            Assert.Contains("Host=\"sftp.example.org\"", configuration.ArchiveEventLoggingConfigurationString);
        }

        [Fact]
        public void ConsolidatedBitBucketKeepsEachItemWhenOneIsReadBetweenAdds()
        {
            // A unique temp folder per run, deleted after the bucket is disposed.
            string folder = Path.Combine(Path.GetTempPath(), "bitbucket" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            System.Guid id = System.Guid.NewGuid();
            using (BitBucket bucket = new BitBucket(1024))
            {
                bucket.setFileLocation("pkg", folder, FileAccess.ReadWrite, true, false);
                // Three items share one id under the keys "a", "b" and "c". Each read comes after
                // a later add: "a" is read after "b" is added, and "b" after "c".
                bucket.AddItem(id, "a", "a.txt", false, new byte[] { 1, 1, 1 }, false, 0);
                bucket.AddItem(id, "b", "b.txt", false, new byte[] { 2, 2, 2 }, false, 0);
                Assert.Equal(new byte[] { 1, 1, 1 }, bucket.GetItem(id, "a"));
                bucket.AddItem(id, "c", "c.txt", false, new byte[] { 3, 3, 3 }, false, 0);
                Assert.Equal(new byte[] { 2, 2, 2 }, bucket.GetItem(id, "b"));
            }
            Directory.Delete(folder, true);
        }
    }
}
