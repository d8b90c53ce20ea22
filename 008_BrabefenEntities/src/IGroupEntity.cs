namespace Brabefen.Entities
{
    public interface IGroupEntity : IEntity
    {
        #region Properties

        /// <summary>
        /// Gets or sets the unique identifier of the group owner.
        /// </summary>
        /// <value>The unique identifier of the owner.</value>
        /// <remarks>
        /// Conceptually sets or gets the ID of parent web item
        /// </remarks>
        IEntity Owner { get; set; }
        /// <summary>
        /// Corresponds to the Group property on ISPGroup
        /// </summary>
        string EmailAddress { get; set; }
        /// <summary>
        /// Free text shown with the group.
        /// </summary>
        string Description { get; set; }
        bool MembersOnlyView { get; set; }
        bool MembersEdit { get; set; }
        bool AllowRequests { get; set; }
        bool AutoAccept { get; set; }
        /// <summary>
        /// Free text about the group, separate from Description.
        /// </summary>
        string AboutMe { get; set; }
        /// <summary>
        /// Corresponds to ISPGroup.Users.
        /// - Not populated by default
        /// - Doesn't contain the proper EntityId variables to act as a proper linking reference
        /// </summary>
        IUserEntity[] Users { get; set; }
        /// <summary>
        /// Group id as a string, separate from the inherited EntityId Guid.
        /// </summary>
        string Id { get; set; }
        #endregion
    }
}
