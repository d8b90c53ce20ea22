namespace Brabefen.Replicator.EntityMappers
{
    /// <summary>
    /// Defines how to serialize or deserialize an <see cref="ListDeleteEvent"/>
    /// </summary>
    internal class ListDeleteEntityMapper : ListEntityMapper
    {
        #region METHODS

        #endregion

        #region PROPERTIES

        /// <summary>
        /// Gets the fully qualified type name of the <see cref="ControllerEvent"/> that this instance handles.
        /// </summary>
        public override string EventTypeName
        {
            // Nothing beyond the base list fields is serialized for a delete; this name alone ties
            // the event type to the mapper.
            get { return "Lorvevex.Replicator.EventHandlers.ListDeleteEvent"; }
        }

        #endregion
    }
}
