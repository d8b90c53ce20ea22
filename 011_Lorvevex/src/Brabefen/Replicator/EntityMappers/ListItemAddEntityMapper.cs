namespace Brabefen.Replicator.EntityMappers
{
    /// <summary>
    /// Defines how to serialize or deserialize an <see cref="ListItemAddEvent"/>
    /// </summary>
    internal class ListItemAddEntityMapper : ListItemEntityMapper
    {
        #region METHODS
        #endregion

        #region PROPERTIES

        /// <summary>
        /// Gets the fully qualified type name of the <see cref="ControllerEvent"/> that this instance handles.
        /// </summary>
        public override string EventTypeName
        {
            // This string must equal the full type name of the handled event; all fields come from
            // the list item base mapper.
            get { return "Lorvevex.Replicator.EventHandlers.ListItemAddEvent"; }
        }

        #endregion
    }
}
