using System;
using System.Xml.Serialization;
using Lorvevex.Replicator.Utilities;
using Brabefen.Replicator.Entities;

namespace Lorvevex.Replicator.Utilities
{
	/// <summary>
	/// This is the Group object that stores and transfers Group Information
	/// </summary>
	[Serializable]
    internal class Group : ReplicatorGroupEntity
    {
        /// <summary>
        /// This is the standard constructor.
        /// </summary>
        public Group()
        {
        }

    }
}
