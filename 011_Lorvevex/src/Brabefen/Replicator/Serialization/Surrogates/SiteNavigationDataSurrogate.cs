using System;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using Brabefen.Entities;
using Brabefen.Replicator.Entities.LookAndFeel;

namespace Brabefen.Replicator.Serialization.Surrogates
{
	/// <summary>
	/// Binary serialization surrogate used for <see cref="SiteNavigationDataEntity"/> 
	/// to simplify binary serialization of the object
	/// </summary>
	internal class SiteNavigationDataSurrogate : ISerializationSurrogate
	{
		/// <summary>
		/// Each constant is a field name in the stored form and must match on write and read.
		/// Changing one breaks reading of existing data.
		/// </summary>
		private const string IS_PUB_SITE = "_IsPubSite";
		private const string URL = "_URL";
		private const string TOP_NAVIGATION_VISIBLE = "_TopBarNavigationVisible";
		private const string QUICK_LAUNCH_VISIBLE = "_QuickLaunchVisible";
		private const string IS_FILE = "_IsFile";
		private const string TITLE = "_Title";

		/// <summary>
		/// Populates <paramref name="info"/> with the data needed to serialize the target object.
		/// </summary>
		/// <param name="obj">The <see cref="SiteNavigationDataEntity"/> to populate <paramref name="info"/> with data for.</param>
		/// <param name="info">The <see cref="SerializationInfo"/> to populate with data.</param>
		/// <param name="context">The destination (see <see cref="StreamingContext"/>) for this serialization.</param>
		public void GetObjectData(Object obj, SerializationInfo info, StreamingContext context)
		{
			// We need to fake a navigation data object for compatability with 1.3.8
			info.FullTypeName = "Lorvevex.PresentationPublisher.SiteNavigationData"; 
			// Together with FullTypeName this makes the stream name the older navigation type, so
			// this name pair must not change.
			info.AssemblyName = "Lorvevex.Replicator";

			SiteNavigationDataEntity surrogateEntity = (SiteNavigationDataEntity)obj;
			info.AddValue(IS_PUB_SITE, surrogateEntity.IsPubSite);
			info.AddValue(URL, surrogateEntity.URL);
			info.AddValue(TOP_NAVIGATION_VISIBLE, surrogateEntity.TopBarNavigationVisible);
			info.AddValue(QUICK_LAUNCH_VISIBLE, surrogateEntity.QuickLaunchVisible);
			info.AddValue(IS_FILE, surrogateEntity.IsFile);
			// The entity name is stored under the title key, and the cast reads EntityBase's
			// EntityName rather than any member of the same name on the derived type.
			info.AddValue(TITLE, surrogateEntity.EntityName);
		}

		/// <summary>
		/// Populates the supplied object with the data from the specified <see cref="SerializationInfo"/>.
		/// </summary>
		/// <param name="obj">Object to populate.</param>
		/// <param name="info">Info to populate the supplied object from.</param>
		/// <param name="context">The destination (see <see cref="StreamingContext"/>) for this serialization.</param>
		/// <param name="selector">The surrogate selector where the search for a compatible surrogate begins.</param>
		public Object SetObjectData(Object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
		{
			// A fresh entity is returned and the supplied obj is not used.
			SiteNavigationDataEntity entity = new SiteNavigationDataEntity();
			// Every key is read unconditionally, so data lacking any of the six fields throws
			// SerializationException instead of taking a default.
			entity.IsPubSite = info.GetBoolean(IS_PUB_SITE);
			entity.URL = info.GetString(URL);
			entity.TopBarNavigationVisible = info.GetBoolean(TOP_NAVIGATION_VISIBLE);
			entity.QuickLaunchVisible = info.GetBoolean(QUICK_LAUNCH_VISIBLE);
			entity.IsFile = info.GetBoolean(IS_FILE);
			entity.EntityName = info.GetString(TITLE);
			return entity;
		}
	}
}
