/*
 * Folder entity that adds only the constant EntityEventId, set to 1.
 */
using System;
using Brabefen.Entities;

namespace Brabefen.Replicator.Entities
{
	[Serializable]
	public class DocSetEntity : ReplicatorFolderEntity
	{
		#region Instance Variables

		public const int EntityEventId = 1;

		#endregion
	}
}
