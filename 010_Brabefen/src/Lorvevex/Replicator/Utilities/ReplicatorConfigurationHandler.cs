/*
 * Lets the .NET configuration system build settings: Create wraps the mapped section's XML node in
 * a new ReplicatorSettings and ignores the parent and context arguments.
 */
using System.Xml;
using System.Configuration;

namespace Lorvevex.Replicator.Utilities
{
	public class ReplicatorConfigurationHandler : IConfigurationSectionHandler
	{
		#region [ Constructors ]

		public ReplicatorConfigurationHandler()
		{ }
		#endregion

		#region [ IConfigurationSectionHandler Members ]

		public object Create( object parent, object configContext, XmlNode section )
		{
            return new ReplicatorSettings( section );
        }
		#endregion
	}
}
