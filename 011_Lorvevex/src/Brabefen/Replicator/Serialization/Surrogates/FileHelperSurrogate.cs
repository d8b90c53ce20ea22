/*
 * Serialization surrogate that writes a FileEntity as the stored FileHelper shape: check-in
 * comment, author, editor, check-out user, created and modified dates, moderation comment and
 * status, and file level. The entity's numeric moderation status and file level are stored as the
 * SharePoint enums SPModerationStatusType and SPFileLevel, and converted back to numbers on read.
 * Reading creates a new FileEntity from the same keys.
 */
using System.Text;
using System.Runtime.Serialization;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.Utilities;
using Brabefen.Entities;
using Microsoft.SharePoint;

namespace Brabefen.Replicator.Serialization.Surrogates
{
    class FileHelperSurrogate : ISerializationSurrogate
    {
        private const string FILE_CREATED_DATE = "_fileCreatedDate";
        private const string FILE_MODIFIED_DATE = "_fileModifiedDate";
        private const string CHECKED_OUT = "_checkedOut";
        private const string CHECK_IN_COMMENT = "_checkInComment";
        private const string AUTHOR = "_author";
        private const string EDITOR = "_editor";
        private const string CHECKED_OUT_USER = "_checkOutUser";
        private const string CREATED_DATE = "_createdDate";
        private const string MODIFIED_DATE = "_modifiedDate";
        private const string ORDERING = "_ordering";
        private const string VERSION = "_version";
        private const string MODERATION_COMMENT = "_moderationComment";
        private const string APPROVAL_LEVEL = "_ApprovalLevel";
        private const string FILE_LEVEL = "_FileLevel";


        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            info.FullTypeName = "Lorvevex.PresentationPublisher.EventHandlers.FileHelper";
            info.AssemblyName = "Lorvevex.Replicator";

            var file = (FileEntity)obj;
            // _checkedOut is derived and is true exactly when CheckOutUser is set. SetObjectData
            // does not read it, because the check-out state is restored through _checkOutUser
            // alone.
            var checkedOut = false;

            if (file.CheckOutUser != null)
            {
                checkedOut = true;
            }

            info.AddValue(CHECKED_OUT, checkedOut);
            info.AddValue(CHECK_IN_COMMENT, file.CheckInComment);
            info.AddValue(AUTHOR, file.AuthorEntity);
            info.AddValue(EDITOR, file.EditorEntity);
            info.AddValue(CHECKED_OUT_USER, file.CheckOutUser);
            info.AddValue(CREATED_DATE, file.Created);
            info.AddValue(MODIFIED_DATE, file.Modified);
            info.AddValue(MODERATION_COMMENT, file.ModerationComment);
            // The casts keep the underlying numbers. For example, a ModerationStatus of 2 is
            // stored as the SPModerationStatusType member with value 2 and read back as the short
            // 2.
            info.AddValue(APPROVAL_LEVEL, (SPModerationStatusType)file.ModerationStatus);
            info.AddValue(FILE_LEVEL, (SPFileLevel)file.FileLevel);
        }

        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            FileEntity file = new FileEntity();

            file.CheckInComment = info.GetString(CHECK_IN_COMMENT);
            // Author and editor are read as IUserEntity. The check-out user must deserialize as a
            // ReplicatorUserEntity, or the cast throws InvalidCastException.
            file.AuthorEntity = (IUserEntity)info.GetValue(AUTHOR, typeof(IUserEntity));
            file.EditorEntity = (IUserEntity)info.GetValue(EDITOR, typeof(IUserEntity));
            file.CheckOutUser = (ReplicatorUserEntity)info.GetValue(CHECKED_OUT_USER, typeof(ReplicatorUserEntity));
            // GetDateTime throws SerializationException when either date key is missing.
            file.Created = info.GetDateTime(CREATED_DATE);
            file.Modified = info.GetDateTime(MODIFIED_DATE);
            file.ModerationComment = info.GetString(MODERATION_COMMENT);
            file.ModerationStatus = (short)(SPModerationStatusType)info.GetValue(APPROVAL_LEVEL, typeof(SPModerationStatusType));
            file.FileLevel = (int)(SPFileLevel)info.GetValue(FILE_LEVEL, typeof(SPFileLevel));

            return file;
        }
    }
}
