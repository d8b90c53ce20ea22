/*
 * Checks which entity properties survive a trip through SaveToXML and LoadXML. roundTrip writes an
 * entity into a new XmlDocument and loads the returned element into a new instance, so each test
 * sees only what the XML carried. The two tests differ in fill level and in the schema version
 * passed to SaveToXML, and with that in which fields come back.
 */
using System;
using System.Xml;
using Brabefen.Entities;
using Xunit;

namespace Brabefen.Entities.Tests
{
    public class EntityBaseTests
    {
        /// <summary>
        /// An empty subclass of EntityBase, so the tests have a concrete type to create and load
        /// into.
        /// </summary>
        private class WebEntity : EntityBase { }

        /// <summary>
        /// The namespace and element name stay the same in every call, so only the entity and
        /// schemaVersion differ between tests; the two false arguments and the null are passed as
        /// they stand.
        /// </summary>
        private static WebEntity roundTrip(WebEntity entity, short schemaVersion)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement element = entity.SaveToXML(doc, "urn:Brabefen-Entities/1", "Web", schemaVersion, false);
            WebEntity loaded = new WebEntity();
            loaded.LoadXML(element, false, null);
            return loaded;
        }

        [Fact]
        public void EntitySavedToXmlLoadsBackEqual()
        {
            WebEntity entity = new WebEntity
            {
                EntityId = Guid.NewGuid(), RepositoryId = "site-1", EntityName = "Docs", Platform = "SOM",
                ResourceType = "Web", Url = "http://intranet/docs", RootRelativeUrl = "/docs", Author = "alice",
                Created = new DateTime(2026, 1, 2, 3, 4, 5), FillLevel = EntityFillLevel.Contents,
                ContentFillLevel = ContentEntityFillLevel.Full, IsAnchorPoint = true, UILocale = 1033
            };

            // Schema version 3 with fill level Contents: every property checked below is expected
            // to come back as set.
            WebEntity loaded = roundTrip(entity, 3);

            Assert.Equal(entity.EntityId, loaded.EntityId);
            Assert.Equal("site-1", loaded.RepositoryId);
            Assert.Equal("Docs", loaded.EntityName);
            Assert.Equal("SOM", loaded.Platform);
            Assert.Equal("http://intranet/docs", loaded.Url);
            Assert.Equal(entity.Created, loaded.Created);
            Assert.Equal(EntityFillLevel.Contents, loaded.FillLevel);
            Assert.Equal(ContentEntityFillLevel.Full, loaded.ContentFillLevel);
            Assert.True(loaded.IsAnchorPoint);
            Assert.Equal(1033, loaded.UILocale);
        }

        [Fact]
        public void IdsLevelAndOldSchemaLeaveOutFillLevelsAndAnchorPoint()
        {
            WebEntity entity = new WebEntity { EntityId = Guid.NewGuid(), FillLevel = EntityFillLevel.Ids, IsAnchorPoint = true };

            // Schema version 2 with fill level Ids: the assertions expect the fill levels and
            // anchor flag to come back as defaults, with FillLevel anything but Ids,
            // ContentFillLevel None and IsAnchorPoint false, while EntityId still survives.
            WebEntity loaded = roundTrip(entity, 2);

            Assert.Equal(entity.EntityId, loaded.EntityId);
            Assert.NotEqual(EntityFillLevel.Ids, loaded.FillLevel);
            Assert.Equal(ContentEntityFillLevel.None, loaded.ContentFillLevel);
            Assert.False(loaded.IsAnchorPoint);
        }
    }
}
