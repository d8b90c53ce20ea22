/*
 * Stores the colon-joined ContainerId of a SourceMapContainerInfo as two separate Guids, site
 * first and web second. Reading joins them back into the same colon-separated form.
 */
using System;
using System.Text;
using static Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent;
using System.Runtime.Serialization;

namespace Brabefen.Replicator.Serialization.Surrogates
{
	class SourceMapContainerInfoSurrogate : ISerializationSurrogate
	{
		const string NAME = "Name";
		const string URL = "Url";
		const string SITE_ID = "SiteId";
		const string WEB_ID = "WebId";

		public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
		{
			info.FullTypeName = typeof(SourceMapContainerInfo).FullName;
			info.AssemblyName = "Lorvevex.Replicator";
			SourceMapContainerInfo ent = (SourceMapContainerInfo)obj;

			info.AddValue(NAME, ent.Name);
			info.AddValue(URL, ent.Url);

			Guid siteId = Guid.Empty;
			Guid webId = Guid.Empty;
			// ContainerId is split on ':', with the first part becoming the site id and the second
			// the web id. A part that is missing or does not parse as a Guid leaves that id at
			// Guid.Empty instead of failing. For example, an id with one part sets only the site
			// id.
			if (!string.IsNullOrEmpty(ent.ContainerId))
			{
				string[] ids = ent.ContainerId.Split(':');
				if (ids.Length > 0)
				{
					try
					{
						siteId = new Guid(ids[0]);
					}
					catch { }
					if (ids.Length > 1)
					{
						try
						{
							webId = new Guid(ids[1]);
						}
						catch { }
					}
				}
			}
			info.AddValue(SITE_ID, siteId);
			info.AddValue(WEB_ID, webId);
		}

		public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
		{
			SourceMapContainerInfo sourceMapInfo = new SourceMapContainerInfo();
			sourceMapInfo.Name = info.GetString(NAME);
			sourceMapInfo.Url = info.GetString(URL);
			string siteId = info.GetString(SITE_ID);
			string webId = info.GetString(WEB_ID);
			// The Guids are read back through GetString in their text form and joined as site:web,
			// so a part that could not be parsed is not restored as it was written.
			sourceMapInfo.ContainerId = string.Format("{0}:{1}", siteId, webId);
			return sourceMapInfo;
		}
	}
}
