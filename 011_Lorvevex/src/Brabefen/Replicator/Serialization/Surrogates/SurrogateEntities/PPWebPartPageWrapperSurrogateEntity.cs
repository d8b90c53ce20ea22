/*
 * Serializable carrier pairing a web part page entity with a flag for processing unsupported web
 * parts outbound.
 */
using System;
using Brabefen.Entities;

namespace Brabefen.Replicator.Serialization.Surrogates.SurrogateEntities
{
	[Serializable]
	internal class PPWebPartPageWrapperSurrogateEntity : EntityBase
	{
        public bool ProcessUnSupportedWebPartsOutbound { get; set; }
        public Entities.LookAndFeel.WebPartPageEntity WebPartPage { get; set; }
	}
}
