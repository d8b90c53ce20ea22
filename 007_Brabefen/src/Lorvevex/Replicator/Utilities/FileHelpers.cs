using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Utilities;
using Lorvevex.Replicator;
using Brabefen.Connections;
using Brabefen.Entities;
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using Brabefen.EntityOperations.SOM.Utilities;
using Brabefen.EntityOperations.Interfaces;
using Brabefen.EntityOperations.SOM;
using ResourceText = Brabefen.Replicator.Utilities.ResourceText;

namespace Lorvevex.Replicator.Utilities
{
    /// <summary>
    /// Common functions for dealing with Files.
    /// </summary>
    public class FileHelpers
    {
        /// <summary>
        /// Checks if the source byte array is the same as the target byte array
        /// </summary>
        /// <param name="source"></param>
        /// <param name="target"></param>
        /// <returns></returns>
        public static bool CompareByteArray(byte[] source, byte[] target)
        {
            // Both arrays must be non-null and the same length. Two null arrays compare as
            // different, not equal.
            if ((source == null) || (target == null) || (source.Length != target.Length))
            {
                return false;
            }
            else
            {
                for (long i = 0; i < source.Length; i++)
                {
                    if (source[i] != target[i])
                    {
                        //The arrays are different.  return false.
                        return false;
                    }
                }
            }
            // Two empty arrays of equal length compare as equal.
            return true;
        }

        /// <summary>
        /// Gets a string from bytes based on the character set of the file (or an assumed character set based on byte markers if the character set is unknown)
        /// </summary>
        /// <param name="FileBytes">Bytes of a file</param>
        /// <param name="CharSetName">Name of character set of file</param>
        /// <returns></returns>
        public static string GetStringFromBytes(byte[] FileBytes, string CharSetName)
        {
            // This default is kept when CharSetName names an encoding that GetEncoding rejects,
            // because the exception is swallowed. Byte-mark detection only runs when CharSetName
            // is null.
            Encoding Encoding = Encoding.Default;
            if (CharSetName != null)
            {
                try
                {
                    Encoding = Encoding.GetEncoding(CharSetName);
                }
                catch { }
            }
            else
            {
                // An empty CharSetName is not null, so it takes the GetEncoding path and falls
                // back to Encoding.Default.
                Encoding = GetFileEncoding(FileBytes);
            }
            return Encoding.GetString(FileBytes);
        }

        /// <summary>
        /// Loads the Xml contents of a string into a Xml document
        /// </summary>
        /// <param name="XmlDocument">Document to store the Xml in</param>
        /// <param name="XmlString">String containing Xml</param>
        public static void LoadXmlContentsFromString(System.Xml.XmlDocument XmlDocument, string XmlString, Encoding Encoding = null)
        {
            // Without an explicit encoding, the string is turned into UTF-8 bytes before parsing.
            // A declaration in the XML naming a different encoding then affects how the parser
            // reads those bytes.
            if (Encoding == null)
            {
                Encoding = UTF8Encoding.UTF8;
            }
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(Encoding.GetBytes(XmlString)))
            {
                ms.Flush();
                // Rewinding is needed because the stream is read from its current position.
                ms.Position = 0x0;
                // Clearing the resolver stops the load from fetching external DTDs or entities
                // named in the XML.
                XmlDocument.XmlResolver = null;
                XmlDocument.Load(ms);
            }
        }

        /// <summary>
        /// Determines the encoding based on byte markers and the text of FileBytes
        /// </summary>
        /// <param name="FileBytes">Array of bytes of a file</param>
        /// <returns></returns>
        public static Encoding GetFileEncoding(byte[] FileBytes)
        {
            Encoding Encoding = null;
            try
            {
                // Big-endian UTF-16 is tried before little-endian UTF-16 and UTF-8, and the first
                // preamble that matches wins. For example, bytes FE FF match BigEndianUnicode, FF
                // FE match Unicode, and EF BB BF match UTF8.
                Encoding[] Encodings = new Encoding[] { System.Text.Encoding.BigEndianUnicode, System.Text.Encoding.Unicode, System.Text.Encoding.UTF8 };
                for (int i = 0; ((Encoding == null) && (i < Encodings.Length)); i++)
                {
                    System.Text.Encoding encoding = Encodings[i];
                    byte[] preambleByte = encoding.GetPreamble();
                    bool isPreambleByteAvailable = true;
                    // The loop header checks the previous byte before advancing, so the flag holds
                    // the result for the last preamble byte read. A file shorter than a preamble
                    // throws IndexOutOfRange here, which the empty catch turns into the UTF-8
                    // fallback.
                    for (int j = 0; ((isPreambleByteAvailable) && (j < preambleByte.Length)); isPreambleByteAvailable = (preambleByte[j] == FileBytes[j]), j++)
                    {
                    }
                    if (isPreambleByteAvailable)
                    {
                        Encoding = Encodings[i];
                    }
                }
            }
            catch { }
            // With no recognised byte order mark, or when the probe threw, the text is decoded as
            // UTF-8.
            if (Encoding == null)
            {
                Encoding = System.Text.Encoding.UTF8;
            }
            return Encoding;
        }

        /// <summary>
        /// Returns a string representation of the file contents of the SharePoint file
        /// </summary>
        /// <param name="File"></param>
        /// <returns></returns>
        public static string GetFileContentsAsString(SPFile File, string FileExtension)
        {
            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("FileHelpers::GetFileContentsAsString", "Start"); }

            string BinaryContent = string.Empty;
            // The extension is compared against the upper-cased name, so FileExtension must be
            // given in upper case (for example ".XSL"). Otherwise this always returns an empty
            // string.
            if (File.Name.ToUpper().EndsWith(FileExtension))
            {
                BinaryContent = FileHelpers.GetStringFromBytes(File.OpenBinary(), File.CharSetName);
            }
            // An empty trim array trims white space, the same as calling TrimStart() or TrimEnd()
            // with no arguments.
            BinaryContent = BinaryContent.TrimStart(new char[] { });
            BinaryContent = BinaryContent.TrimEnd(new char[] { });
            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("FileHelpers::GetFileContentsAsString", "End"); }
            return BinaryContent;
        }

        /// <summary>
        /// Locates the Web for the Site Url through the matching connection (returns the given Web if none is found)
        /// </summary>
        /// <returns></returns>
        public static ReplicatorWebEntity GetDataConnectionWeb(IConnection Connection, ReplicatorWebEntity Web, string SiteUrl, string AbsoluteBaseUrl)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("FileHelpers::getDataConnectionWeb", "Start");
                GeneralSettings.TraceExecution("FileHelpers::getDataConnectionWeb", "Web=" + Web.Url);
                GeneralSettings.TraceExecution("FileHelpers::getDataConnectionWeb", "SiteUrl=" + SiteUrl);
            }

            ReplicatorWebEntity TargetWeb = Web;
            Uri RelativeUri = null;
            Uri BaseUri = null;

            try
            {
                // Absolute http or https URLs are used as they are. Anything else is resolved
                // against AbsoluteBaseUrl, or against the given Web's URL when no base is
                // supplied.
                if (SiteUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    RelativeUri = new Uri(SiteUrl);
                }
                else
                {
                    RelativeUri = new Uri(SiteUrl, UriKind.RelativeOrAbsolute);
                    if (!string.IsNullOrEmpty(AbsoluteBaseUrl))
                    {
                        if (!AbsoluteBaseUrl.EndsWith("/"))
                        {
                            AbsoluteBaseUrl = AbsoluteBaseUrl + "/";
                        }
                        BaseUri = new Uri(AbsoluteBaseUrl);
                    }
                    else
                    {
                        BaseUri = new Uri(TargetWeb.Url);
                    }
                    // If TryCreate fails, RelativeUri becomes null. The ToString below then
                    // throws, and the outer catch returns the original Web.
                    Uri.TryCreate(BaseUri, RelativeUri, out RelativeUri);
                }

                if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("FileHelpers::getDataConnectionWeb", "fullUri=" + RelativeUri.ToString()); }
                IConnection ReferencedConnection = null;
                try
                {
                    ReferencedConnection = Connection.FetchConnectionByURL(RelativeUri.ToString(), true);
                }
                catch
                {
                    if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("FileHelpers::getDataConnectionWeb", "Unable to Locate Connection for URL=" + RelativeUri.ToString()); }
                }

                string ServerRelativeLink = string.Empty;
                ReplicatorSiteEntity SourceSiteEntity = null;
                if (ReferencedConnection != null)
                {
                    // Removing the connection's platform path leaves a server-relative link, which
                    // the site collection and web lookups use.
                    ServerRelativeLink = RelativeUri.ToString().Replace(ReferencedConnection.PlatformPath, "");
                    try
                    {
                        SourceSiteEntity = (ReplicatorSiteEntity)ReferencedConnection.FetchEntityByURL(null, ServerRelativeLink, LogicalContainerType.SiteCollection, false);
                    }
                    catch
                    {
                        if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("FileHelpers::getDataConnectionWeb", "Unable to Locate Site Collection for URL=" + ServerRelativeLink.ToString()); }
                    }
                }

                // The Web is only replaced when both the connection and its site collection were
                // found. Every failure leaves the passed-in Web as the result.
                if (SourceSiteEntity != null)
                {
                    TargetWeb = (ReplicatorWebEntity)ReferencedConnection.FetchEntityByURL(SourceSiteEntity, ServerRelativeLink, LogicalContainerType.WebSite, false);
                }
            }
            catch (Exception ex)
            {
                string errorMessage = ResourceText.GetString("UNABLE_TO_FIND_WEB", new object[] { SiteUrl });
                errorMessage += Environment.NewLine + ex.Message;

                if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("FileHelpers::UpdateSharePointListAdapter", "errorMessage=" + errorMessage); }
            }
            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("FileHelpers::UpdateSharePointListAdapter", "End"); }
            return TargetWeb;
        }

        /// <summary>
        /// Updates the SharePoint assembly references of the page layout to the current SharePoint version
        /// </summary>
        /// <param name="pageLayoutAspx"></param>
        /// <param name="ForceUpdate"></param>
        /// <param name="FileContents"></param>
        /// <returns></returns>
        public static bool UpdateAssemblyReferences(ref string pageLayoutAspx, bool ForceUpdate, ref SPFile FileContents)
        {
            bool AnyUpdates = false;
            string OldPageContent = pageLayoutAspx;

            if (pageLayoutAspx.Contains("12.0.0.0"))
            {
                pageLayoutAspx = pageLayoutAspx.Replace("Version=12.0.0.0,Culture=neutral,PublicKeyToken=71e9bce111e9429c", "Version=" + WSSVersionHelper.SharePointVersionNumber.Major.ToString() + ".0.0.0,Culture=neutral,PublicKeyToken=71e9bce111e9429c");
                pageLayoutAspx = pageLayoutAspx.Replace("Version=12.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c", "Version=" + WSSVersionHelper.SharePointVersionNumber.Major.ToString() + ".0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c");
            }
            else if (pageLayoutAspx.Contains("14.0.0.0"))
            {
                pageLayoutAspx = pageLayoutAspx.Replace("Version=14.0.0.0,Culture=neutral,PublicKeyToken=71e9bce111e9429c", "Version=" + WSSVersionHelper.SharePointVersionNumber.Major.ToString() + ".0.0.0,Culture=neutral,PublicKeyToken=71e9bce111e9429c");
                pageLayoutAspx = pageLayoutAspx.Replace("Version=14.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c", "Version=" + WSSVersionHelper.SharePointVersionNumber.Major.ToString() + ".0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c");
            }
            else if (pageLayoutAspx.Contains("15.0.0.0"))
            {
                pageLayoutAspx = pageLayoutAspx.Replace("Version=15.0.0.0,Culture=neutral,PublicKeyToken=71e9bce111e9429c", "Version=" + WSSVersionHelper.SharePointVersionNumber.Major.ToString() + ".0.0.0,Culture=neutral,PublicKeyToken=71e9bce111e9429c");
                pageLayoutAspx = pageLayoutAspx.Replace("Version=15.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c", "Version=" + WSSVersionHelper.SharePointVersionNumber.Major.ToString() + ".0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c");
            }

            if (pageLayoutAspx != OldPageContent)
            {
                AnyUpdates = true;
            }

            // This only runs on WSS 3.0. It removes the first CTFieldRefs tag, up to its first
            // closing bracket, and no more.
            if ((WSSVersionHelper.GetMajorVersion == WSSVersionHelper.SharePointVersion.WSS30) && (pageLayoutAspx.Contains("<SharePoint:CTFieldRefs")))
            {
                //Remove the old WSS2.0 page layout field references
                string ModifiedPage = pageLayoutAspx;
                int SubStringStart = ModifiedPage.IndexOf("<SharePoint:CTFieldRefs");
                int SubStringEnd = ModifiedPage.IndexOf(">", SubStringStart);

                if ((SubStringStart > -1) && (SubStringEnd > SubStringStart))
                {
                    pageLayoutAspx = ModifiedPage.Substring(0, SubStringStart);
                    pageLayoutAspx = pageLayoutAspx + ModifiedPage.Substring(SubStringEnd + 1, ModifiedPage.Length - SubStringEnd - 1);
                    AnyUpdates = true;
                }
            }

            // ForceUpdate only allows a save. The file is still written only when its current
            // contents differ from the new text.
            if (AnyUpdates || ForceUpdate)
            {
                using (MemoryStream MemStream = new MemoryStream())
                {
                    // The saved bytes are UTF-8 with no byte order mark. When these
                    // bytes are read back, they decode according to the file's CharSetName, or as
                    // UTF-8 if no byte order mark is found.
                    byte[] FileBytes = (new System.Text.UTF8Encoding(false)).GetBytes(pageLayoutAspx);
                    MemStream.Write(FileBytes, 0, FileBytes.Length);
                    byte[] FileContent = MemStream.ToArray();
                    if (MemStream != null)
                    {
                        MemStream.Close();
                    }

                    // A null FileContents means the caller only wants the rewritten string and the
                    // update flag.
                    if ((FileContents != null) && (GetPageContentsAsString(FileContents) != pageLayoutAspx))
                    {
                        FileContents.SaveBinary(FileContent);
                    }
                }
            }
            return AnyUpdates;
        }

        /// <summary>
        /// Returns a string representation of the file contents of the SharePoint file
        /// </summary>
        /// <param name="File"></param>
        /// <returns></returns>
        public static string GetPageContentsAsString(SPFile File)
        {
            string BinaryContent = string.Empty;
            // Only .aspx files are read. Any other file gives an empty string, so the comparison
            // above treats it as changed.
            if (File.Name.EndsWith(".ASPX", StringComparison.OrdinalIgnoreCase))
            {
                BinaryContent = FileHelpers.GetStringFromBytes(File.OpenBinary(), File.CharSetName);
            }

            return BinaryContent;
        }

        /// <summary>
        /// Checks in the Document and updates the Brabefen.Replicator.Entities.ReplicatorListItemEntity
        /// </summary>
        public static void CheckIn(IEntityOperation operations, ReplicatorListItemEntity OldEntity, ReplicatorListItemEntity NewEntity, ReplicatorListItemEntity TargetEntity)
        {
            SPFile FileObject = TargetEntity.GetSPListItem().File;

            // Publishing pages are first re-linked to the target web's page layout. The file is
            // then taken again from the re-linked item.
            if (TargetEntity is PageLibraryItemEntity)
            {
                PageLibraryItemOperations PageLibraryItemOperations = new PageLibraryItemOperations();
                PageLibraryItemOperations.OperationHost = operations.OperationHost;
                SPListItem PageLibraryItem = TargetEntity.GetSPListItem();

                //Update the Page Layout to the new Web's Page Layout
                PageLibraryItemOperations.relinkPageLayout(ref PageLibraryItem);

                FileObject = PageLibraryItem.File;
            }

            //Check that the document is checked out
            if (FileObject.CheckOutStatus != SPFile.SPCheckOutStatus.None)
            {
                try
                {
                    //Check if there are any newer versions than the replicated version in the Target.  If there is, overwrite on check in
                    if (FileObject.UIVersion > (operations as ListItemOperations).generateVersionID(OldEntity.Version))
                    {
                        try
                        {
                            FileObject.CheckIn(NewEntity.CheckInComment, SPCheckinType.OverwriteCheckIn);
                        }
                        catch
                        {
                            FileObject.CheckIn(NewEntity.CheckInComment);
                        }
                    }
                    else
                    {
                        // A source version ending in ".0" was a major version, so the check-in is
                        // kept major to match it.
                        if (OldEntity.Version.EndsWith(".0"))
                        {
                            FileObject.CheckIn(NewEntity.CheckInComment, SPCheckinType.MajorCheckIn);
                        }
                        else
                        {
                            FileObject.CheckIn(NewEntity.CheckInComment);
                        }
                    }
                }
                catch (SPException)
                {
                    throw new ReplicatorException(ResourceText.GetString("DOCUMENT_IS_ALREADY_CHECKEDIN", new object[] { TargetEntity.FullName }), ReplicatorException.Level.Warning);
                }

                // The entity is refreshed after check-in so that the save below works on the item
                // state after check-in.
                TargetEntity.Refresh();
                (operations as ListItemOperations).saveListItem(NewEntity, (TargetEntity.ParentEntity as ReplicatorListEntity).ParentWeb, TargetEntity, true, true, false, ListItemOperations.ListItemUpdateType.Overwrite, false);
                (operations as ListItemOperations).postUpdateItem(TargetEntity.ParentList.ParentWeb, TargetEntity.ParentList, OldEntity, NewEntity, TargetEntity, false);
            }
        }

        /// <summary>
        /// Undoes a CheckOut
        /// </summary>
        /// <param name="Entity"></param>
        public static void UndoCheckout(ReplicatorListItemEntity Entity)
        {
            SPFile FileObject = Entity.GetSPListItem().File;

            //Check that the document is checked out
            if (FileObject.CheckOutStatus != SPFile.SPCheckOutStatus.None)
            {
                try
                {
                    FileObject.UndoCheckOut();
                }
                catch (SPException)
                {
                    throw new ReplicatorException(ResourceText.GetString("DOCUMENT_IS_ALREADY_CHECKEDIN", new object[] { Entity.FullName }), ReplicatorException.Level.Warning);
                }
            }
        }

        /// <summary>
        /// Checks out the document and updates the Brabefen.Replicator.Entities.ReplicatorListItemEntity
        /// </summary>
        /// <param name="OldEntity"></param>
        /// <param name="Entity"></param>
        /// <param name="ForceCheckout"></param>
        public static void CheckOut(IEntityOperation operations, ReplicatorListItemEntity OldEntity, ReplicatorListItemEntity Entity, bool ForceCheckout)
        {
            ReplicatorWebEntity TargetWeb = Entity.ParentList.ParentWeb;
            ReplicatorUserEntity CheckedOutUserEntity = null;
            if (OldEntity.CheckOutUser != null)
            {
                CheckedOutUserEntity = (ReplicatorUserEntity)new UserOperations(operations.OperationHost).FindEntity(TargetWeb.ParentEntity, OldEntity.CheckOutUser, null);
            }

            //Check that the entity being replicated to isn't checked out
            SPFile FileObject = Entity.GetSPListItem().File;
            // The target checkout is only undone when the source recorded a checkout user who can
            // be resolved in the target. An unknown source user leaves the target checkout
            // untouched.
            if ((FileObject.CheckOutStatus != SPFile.SPCheckOutStatus.None) && (Entity.CheckOutUser != null) && (CheckedOutUserEntity != null))
            {
                UserOperations.DenormalizeLogonName(CheckedOutUserEntity, operations.OperationHost.Connection);
                SPUser TargetUser = null;
                if (WSSVersionHelper.GetMajorVersion == WSSVersionHelper.SharePointVersion.WSS30)
                {
                    TargetUser = WSSVersionHelper.GetPropertyValue<SPUser>(FileObject, "CheckedOutBy");
                }
                else
                {
                    TargetUser = WSSVersionHelper.GetPropertyValue<SPUser>(FileObject, "CheckedOutByUser");
                }

                // The target is locked before the foreign checkout is undone, so that other queued
                // events do not edit the item while it is released.
                if (CheckedOutUserEntity.EntityName != TargetUser.LoginName)
                {
                    //The file being replicataed is checked out by someone different then the user in the Source.  'Undo' the checkout in the Target.
                    (operations as ListItemOperations).lockEntity(4, Entity, true, false);
                    FileObject.UndoCheckOut();
                }
            }

            try
            {
                bool IsCheckOutRequired = true;
                //reset the user to match the source - keep in the event of a replication event issue
                SPUser CheckedOutUser = null;
                try
                {
                    if (CheckedOutUserEntity != null)
                    {
                        CheckedOutUser = CheckedOutUserEntity.GetSPUser();
                    }
                }
                catch
                { }

                // The file is not checked out again if it is already held by the source user or by
                // the account running replication. In the second case, only the recorded checkout
                // user is updated.
                if (FileObject.CheckOutStatus != SPFile.SPCheckOutStatus.None)
                {
                    if ((CheckedOutUser != null) && (FileObject.CheckedOutBy.LoginName == CheckedOutUser.LoginName))
                    {
                        //Check if the User checking this file out has the same LoginName as the one in the Source.  If it has, no longer checkout is necessary
                        IsCheckOutRequired = false;
                    }
                    else if (FileObject.CheckedOutBy.LoginName == FileObject.Item.Web.CurrentUser.LoginName)
                    {
                        //File is checked out to the user running the replication, don't checkout again
                        IsCheckOutRequired = false;
                        updateCheckOutUser(operations, Entity, FileObject, CheckedOutUser);
                    }
                }

                // A new checkout happens only when the source user was resolved. Without one, the
                // file stays checked in.
                if ((IsCheckOutRequired) && (CheckedOutUser != null))
                {
                    FileObject.CheckOut();
                    updateCheckOutUser(operations, Entity, FileObject, CheckedOutUser);
                }
            }
            catch (SPException)
            {
                throw new ReplicatorException(ResourceText.GetString("DOCUMENT_IS_ALREADY_CHECKEDIN", new object[] { Entity.FullName }), ReplicatorException.Level.Warning);
            }
        }

        private static void updateCheckOutUser(IEntityOperation operations, ReplicatorListItemEntity FileEntity, SPFile file, SPUser CheckedOutUser)
        {
            ListItemOperations test = (ListItemOperations)operations;

            //Update the Brabefen.Replicator.Entities.ReplicatorListItemEntity with the updated CheckOut User information (from the Checkout function)
            try
            {
                // When no user is given, the item's editor stands in as the checkout user.
                if (CheckedOutUser == null)
                {
                    CheckedOutUser = (SPUser)FileEntity.GetEditor(FileEntity.ParentList.ParentWeb.ParentSite, test.OperationHost).PlatformEntity;
                }

                if (CheckedOutUser != null)
                {
                    // The checkout is only rewritten when the login differs, compared without
                    // regard to case. All failures are swallowed.
                    if (file.CheckedOutBy.LoginName.ToUpper() != CheckedOutUser.LoginName.ToUpper())
                    {
                        test.updateCheckOut(FileEntity, CheckedOutUser, FileEntity.GetSPListItem().File.CheckedOutDate);
                    }
                }
            }
            catch { }

        }

        /// <summary>
        /// Publishes the item
        /// </summary>
        /// <param name="operations"></param>
        /// <param name="ListItemEntity"></param>
        public static void Publish(IEntityOperation operations, ReplicatorListItemEntity ListItemEntity, int FileLevel)
        {
            SPListItem TargetItem = ListItemEntity.GetSPListItem();

            if ((TargetItem != null) && (TargetItem.File.CheckOutStatus != SPFile.SPCheckOutStatus.None))
            {
                // A minor check-in comes first. A major version is then made only through Publish,
                // and only when versioning is on and the file holds a minor version.
                TargetItem.File.CheckIn(ListItemEntity.CheckInComment, SPCheckinType.MinorCheckIn);

                if ((TargetItem.ParentList.EnableVersioning) && (TargetItem.File.MinorVersion != 0) && (FileLevel == (int)SPFileLevel.Published))
                {
                    TargetItem.File.Publish(ListItemEntity.CheckInComment);
                }

                // Approval only runs when moderation is on and the source item was approved.
                if ((TargetItem.ParentList.EnableModeration) && (ListItemEntity.ModerationStatus == (int)SPModerationStatusType.Approved))
                {
                    TargetItem.File.Approve(ListItemEntity.ModerationComment);
                }

                //Update the Last modified properties
                ListItemEntity.Refresh();
                (operations as ListItemOperations).saveListItem(ListItemEntity, (ListItemEntity.ParentEntity as ReplicatorListEntity).ParentWeb, ListItemEntity, true, true, false, ListItemOperations.ListItemUpdateType.SystemOverwrite, false);
            }
        }

        /// <summary>
        /// Fills the Brabefen.Replicator.Entities.ReplicatorListItemEntity with File specific information
        /// </summary>
        /// <param name="operations"></param>
        /// <param name="Entity"></param>
        /// <param name="FillLevel"></param>
        /// <param name="EntityCustomFillLevelFlag"></param>
        /// <param name="AdditionalData"></param>
        public static void FillEntity(IEntityOperation operations, IEntity Entity, EntityFillLevel FillLevel, System.Enum EntityCustomFillLevelFlag, string AdditionalData)
        {
            new ListItemOperations(operations.OperationHost).FillEntity(Entity, FillLevel, EntityCustomFillLevelFlag, AdditionalData);
            ReplicatorSiteEntity SiteEntity = null;
            ReplicatorWebEntity WebEntity = null;
            OperationBase.getContext(Entity.ParentEntity, ref SiteEntity, ref WebEntity);

            if (OperationBase.TestFillContents(FillLevel))
            {
                ReplicatorListItemEntity ListItemEntity = (ReplicatorListItemEntity)Entity;
                SPListItem SPListItem = ListItemEntity.GetSPListItem();
                SPFile SPFile = SPListItem.File;
                (Entity as ReplicatorListItemEntity).CheckInComment = SPFile.CheckInComment;

                //Check the Version of the Item
                if (SPFile.Versions.Count > 1)
                {
                    SPFileVersion FileVersion = SPFile.Versions.GetVersionFromLabel(ListItemEntity.Version);
                    if (FileVersion != null)
                    {
                        SPFile = FileVersion.File;
                        (Entity as ReplicatorListItemEntity).CheckInComment = FileVersion.CheckInComment;
                    }
                }

                //Lock Items (if not checked in)
                if ((SPFile.CheckOutStatus != SPFile.SPCheckOutStatus.None) && (SPFile.CheckOutStatus != SPFile.SPCheckOutStatus.ShortTerm))
                {
                    SPUser UserCheckout = null;
                    try
                    {
                        if (WSSVersionHelper.GetMajorVersion == WSSVersionHelper.SharePointVersion.WSS30)
                        {
                            UserCheckout = WSSVersionHelper.GetPropertyValue<SPUser>(SPFile, "CheckedOutBy");
                        }
                        else
                        {
                            UserCheckout = WSSVersionHelper.GetPropertyValue<SPUser>(SPFile, "CheckedOutByUser");
                        }
                        (Entity as ReplicatorListItemEntity).CheckOutUser = new ReplicatorUserEntity();
                        ((ReplicatorUserEntity)(Entity as ReplicatorListItemEntity).CheckOutUser).SetSPUser(SiteEntity, UserCheckout);
                    }
                    catch (SPException) { }
                }

                //Get the Created date
                try
                {
                    (Entity as ReplicatorListItemEntity).Created = (DateTime)(Entity as ReplicatorListItemEntity).GetSPListItemVersion()["Created"];
                }
                catch
                {
                    (Entity as ReplicatorListItemEntity).Created = DateTime.UtcNow;
                }

                try
                {
                    SPUser CheckedOutBy = null;
                    if (WSSVersionHelper.GetMajorVersion == WSSVersionHelper.SharePointVersion.WSS30)
                    {
                        CheckedOutBy = SPFile.CheckedOutBy;
                    }
                    else
                    {
                        CheckedOutBy = WSSVersionHelper.GetPropertyValue<SPUser>(SPFile, "CheckedOutByUser");
                    }

                    if (CheckedOutBy != null)
                    {
                        //Read the Modified date as the user who checked out the file
                        SPTimeZone SPTimeZone = WebEntity.GetEffectiveTimeZone();
                        SPListItemVersion SPListItemVersion = (Entity as ReplicatorListItemEntity).GetSPListItemVersion();
                        if (SPListItemVersion != null)
                        {
                            // Opening the site as the checkout user lets the Modified value be
                            // read as that user sees it in their checked-out copy. The value is
                            // converted from the web's time zone to UTC.
                            using (SPSite Site = new SPSite((Entity as ReplicatorListItemEntity).GetSPListItem().Web.Url, CheckedOutBy.UserToken))
                            using (SPWeb Web = Site.OpenWeb())
                            {
                                SPListItem SPListItemCollab = Web.Lists[SPListItemVersion.ListItem.ParentList.Title].GetItemByUniqueId((Entity as ReplicatorListItemEntity).GetSPListItem().UniqueId);
                                (Entity as ReplicatorListItemEntity).Modified = SPTimeZone.LocalTimeToUTC((DateTime)SPListItemCollab["Modified"]);
                            }
                        }
                    }
                    else
                    {
                        (Entity as ReplicatorListItemEntity).Modified = (DateTime)(Entity as ReplicatorListItemEntity).GetSPListItemVersion()["Modified"];
                    }
                }
                catch
                {
                    (Entity as ReplicatorListItemEntity).Modified = DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// Method will check the item against potentially damaging situations
        /// </summary>
        /// <param name="operations"></param>
        /// <param name="EventId">Event from the Event Queue currently being worked off</param>
        /// <param name="OldEntity">Current Type of Entity in the Event Queue</param>
        /// <param name="NewEntity">New Type of Entity queued in at position .Cascade</param>
        /// <param name="ParentEntity">Parent Entity of the Source Entity (if it is exists)</param>
        /// <param name="Entity">Target Entity for the Event</param>
        /// <returns></returns>
        public static bool CheckForConflict(IEntityOperation operations, int EventId, IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity, IEntity Entity)
        {
            // Event 3 is a conflict only when the target is checked out by someone other than both
            // the source checkout user and the current user. Event 4 never conflicts. All other
            // events go to the list item check.
            if (EventId == 3)
            {
                //Make sure that the checkout user is the same in the source and the target or is
                //the person who is currently logged in
                if (Entity != null)
                {
                    SPFile FileObject = (Entity as ReplicatorListItemEntity).GetSPListItem().File;
                    try
                    {
                        SPListItem Item = FileObject.Item;
                        if ((FileObject.CheckOutStatus != SPFile.SPCheckOutStatus.None) && (FileObject.CheckedOutBy.LoginName.ToUpper() != ((ReplicatorListItemEntity)OldEntity).CheckOutUser.EntityName.ToUpper()) && (FileObject.CheckedOutBy.LoginName.ToUpper() != Item.ParentList.ParentWeb.CurrentUser.LoginName.ToUpper()))
                        {
                            return true;
                        }
                    }
                    catch { }
                }
            }
            else if (EventId != 4)
            {
                return new ListItemOperations(operations.OperationHost).CheckForConflict(EventId, OldEntity, NewEntity, ParentEntity, Entity);
            }
            return false;
        }

        /// <summary>
        /// Locks Items on the Target for PreAdd to satisfy dependencies and adds the event
        /// </summary>
        /// <param name="operations"></param>
        /// <param name="EventId"></param>
        /// <param name="OldEntity"></param>
        /// <param name="NewEntity"></param>
        /// <param name="TargetEntity"></param>
        /// <param name="ForceAdd"></param>
        /// <param name="QueueSetName"></param>
        /// <param name="ClassificationId"></param>
        public static void CascadeEntity(IEntityOperation operations, int EventId, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool ForceAdd, string QueueSetName, Guid ClassificationId)
        {
            // The host is unlocked before the target is locked and the event is queued.
            operations.OperationHost.Unlock();
            //Lock objects to prevent additional edits in the Target for other events in the queue
            string SourceData = string.Empty;
            if (TargetEntity != null)
            {
                ReplicatorListItemEntity DocumentEntity = TargetEntity as ReplicatorListItemEntity;

                (operations as ListItemOperations).lockEntity(EventId, TargetEntity, false, ForceAdd);
                // This assumes TargetEntity is a list item entity. Any other type makes
                // DocumentEntity null and throws here.
                if (!string.IsNullOrEmpty(DocumentEntity.SourceData))
                {
                    SourceData = DocumentEntity.SourceData;
                }
            }
            operations.OperationHost.AddEvent(OldEntity, TargetEntity, EventGroupIds.ListItemEvents, EventId, SourceData, ForceAdd, QueueSetName, ClassificationId);
        }
    }
}
