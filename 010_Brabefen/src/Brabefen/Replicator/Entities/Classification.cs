using System;
using Brabefen.Replicator.Interfaces;
using Brabefen.Replicator.Utilities;
using System.Data.SqlTypes;

namespace Brabefen.Replicator.Entities
{
    /// <summary>
    /// Holds one queue classification; Id and Name are validated on set, while the other members
    /// accept any value.
    /// </summary>
    public class Classification : IClassification
    {
        #region Variables

        /// <summary>
        /// Upper bound on the trimmed Name; for example, 51 characters after trimming throws.
        /// </summary>
        private const int MAXNAMELENGTH = 50;

        private Guid _internalId = Guid.Empty;
        private Guid _connectionId = Guid.Empty;
        private bool _default = false;
        /// <summary>
        /// -1 lies outside the accepted 0 to 99 range, so a new instance reports an id that a
        /// setter could never store.
        /// </summary>
        private int _id = -1;
        private string _name = string.Empty;
        /// <summary>
        /// -1 marks a queue number that has not been assigned; the setter accepts any value,
        /// including negatives.
        /// </summary>
        private int _queueNumber = -1;
        private bool _useSecondaryUrl = false;

        #endregion

        #region Constructor(s)

        /// <summary>
        ///     Constructs a Classification entity.
        /// </summary>
        public Classification()
        {

        }

        #endregion

        #region Properties

        /// <summary>
        /// Internal Brabefen Anywhere GUID for classification, this  will never change regardless if it 's ID or Name changes.
        /// </summary>
        public Guid InternalId
        {
            get { return _internalId; }
            set { _internalId = value; }
        }

        /// <summary>
        ///     Gets or sets the Replicator connection id for this classification.
        /// </summary>
        public Guid ConnectionId
        {
            get { return _connectionId; }
            set { _connectionId = value; }
        }

        /// <summary>
        ///     Gets or sets the numeric id representing this classification.
        /// </summary>
        /// <exception cref="ReplicatorException">
        ///		if value &lt; 0 or value &gt; 99.
        /// </exception>
        public int Id
        {
            get { return _id; }
            set 
			{
				// Assigning the current value skips the range check, so the starting -1 can be set
				// again without an exception.
				if(_id != value)
				{
					// Only 0 through 99 are kept; for example, 100 or -1 (when different from the
					// current id) throws.
					if(value < 0 || value > 99)
					{
						throw new ReplicatorException(ResourceText.GetString("INVALID_CLASSIFICATION_VALUE"));
					}

					_id = value; 
				}
			}
        }

        /// <summary>
        ///     Gets or sets the name of this classification.
        /// </summary>
        /// <exception cref="ReplicatorException">
        ///		if value is an empty string.
        /// </exception>
        /// <exception cref="InvalidOperationException">
        ///		if value exceeds a length greater than 50.
        /// </exception>
        public string Name
        {
            get { return _name; }
            set
            {
                // Trimming happens before validation, so "   " counts as empty and "  abc  " is
                // stored as "abc"; a null value fails here before the empty check.
                value = value.Trim();

                if(value == string.Empty)
                {
                    throw new ReplicatorException(ResourceText.GetString("INVALID_CLASSIFICATION_NAME"));
                }

                // The length check uses the trimmed text, so surrounding whitespace does not count
                // against the limit.
                if(value.Length > MAXNAMELENGTH)
                {
                    throw new InvalidOperationException(ResourceText.GetString("STRING_TOO_LONG", MAXNAMELENGTH));
                }

				// Validation runs even when the value equals the current name, so an invalid value
				// always throws.
				if(_name != value)
				{
					_name = value; 
				}
            }
        }

        /// <summary>
        ///     Gets or sets whether this classification is default for a queue.
        /// </summary>
        public bool Default
        {
            get { return _default; }
            set { _default = value; }
        }

        /// <summary>
        /// Gets or sets the queue number this classification uses.
        /// </summary>
        public int QueueNumber
        {
            get { return _queueNumber; }
            set { _queueNumber = value; }
        }

        /// <summary>
        ///     Gets or sets whether this classification uses the secondary url.
        /// </summary>
        public bool UseSecondaryUrl
        {
            get { return _useSecondaryUrl; }
            set { _useSecondaryUrl = value; }
        }

        #endregion

        /// <summary>
        /// This copy of a classification is held by no database, so there is nothing to delete it
        /// from; the classifications of a replicator database are deleted through their own class.
        /// </summary>
        public void Delete()
        {
            throw new NotSupportedException("A detached classification cannot be deleted.");
        }
    }
}
