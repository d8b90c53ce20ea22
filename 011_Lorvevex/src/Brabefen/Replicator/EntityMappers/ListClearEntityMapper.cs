using Brabefen.Entities;

namespace Brabefen.Replicator.EntityMappers
{
    /// <summary>
    /// Defines how to serialize or deserialize an <see cref="ListClearEvent"/>
    /// </summary>
    internal class ListClearEntityMapper : ListEntityMapper
    {
        #region METHODS

        #endregion

        #region PROPERTIES

        /// <summary>
        /// Gets the fully qualified type name of the <see cref="ControllerEvent"/> that this instance handles.
        /// </summary>
        public override string EventTypeName
        {
            // Nothing beyond the base list fields is serialized for a clear; this name alone ties
            // the event type to the mapper.
            get { return "Lorvevex.Replicator.EventHandlers.ListClearEvent"; }
        }

        #endregion
    }
}
