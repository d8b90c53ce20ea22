/*
 * Mirrors replicated web files into SharePoint: it locates the target file, copies its metadata
 * and binary content into replicator entities, and creates, updates, moves or deletes files from
 * incoming entities. FindEntity and FillEntity turn an SPFile into a WebFileEntity, with
 * createAttachment pushing the file bytes to the operation host under a locator key. CreateEntity
 * either adds a file from stored attachment data or provisions it from a setup template through
 * GhostFile. Created files are filled and then locked, and CascadeEntity releases the host lock,
 * re-locks and queues an event, so the lock calls come after the file exists.
 */
#region Namespaces

using System;
using Brabefen.Replicator;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Brabefen.EntityOperations.SOM.Utilities;
using IEntity = Brabefen.Entities.IEntity;
using Lorvevex.Replicator;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Utilities;
using Brabefen.Connections.SOM;
using Brabefen.Connections.SOM.Interfaces;
using System.IO;
using System.Reflection;
using System.Threading;
using Lorvevex.Replicator.Utilities;

#endregion

namespace Brabefen.EntityOperations.SOM
{
	/// <summary>
	/// Every override casts its entities to ReplicatorListItemEntity or ReplicatorWebEntity and
	/// expects PlatformEntity to hold an SPFile, so other entity types fail with an
	/// InvalidCastException.
	/// </summary>
	public class WebFileOperations : OperationBase
	{
		/// <summary>
		/// Seconds that createAttachment keeps waiting for a short-term checkout to clear; it is
		/// compared against TimeSpan.TotalSeconds.
		/// </summary>
		internal const double EXTRACT_DATA_MAX_TIMEOUT = 30;
		/// <summary>
		/// Milliseconds slept between checkout checks; with the 30 second limit this allows about
		/// six pauses before the content is read anyway.
		/// </summary>
		internal const int EXTRACT_DATA_RETRY_WINDOW = 5000;

		/// <summary>
		/// Event ids passed to OperationHost.LockEntity so that each lock is keyed by event as well
		/// as by entity.
		/// </summary>
		private const int WEBFILE_UPDATE_EVENT = 703;
		private const int WEBFILE_FIXUP_EVENT = 704;
		private const int WEBFILE_VERIFY_EVENT = 705;

		#region Instance methods

		#region OperationBase Overloads

		/// <summary>
		/// Returns null when the parent is null or when neither the old nor the new path resolves
		/// to an existing file.
		/// </summary>
		public override IEntity FindEntity(IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity)
		{
			ReplicatorListItemEntity oldEntity = (ReplicatorListItemEntity)OldEntity;
			ReplicatorListItemEntity newEntity = (ReplicatorListItemEntity)NewEntity;
			WebFileEntity targetEntity = null;

			// An entity that already carries its SPFile is wrapped directly, with no lookup and no
			// FillEntity call, so its other fields stay unfilled.
			if (null != oldEntity.PlatformEntity)
			{
				targetEntity = new WebFileEntity();
				targetEntity.PlatformEntity = oldEntity.PlatformEntity;
				targetEntity.ParentEntity = ParentEntity;
			}
			else
			{
				ReplicatorWebEntity webEntity = (ReplicatorWebEntity)ParentEntity;

				if (null != webEntity)
				{
					// Empty relative paths are filled in from the web's server-relative URL,
					// folder path and name, so later path comparisons such as the one in
					// UpdateEntity have a value.
					if (null != oldEntity && string.IsNullOrEmpty(oldEntity.PlatformRelativePath))
						oldEntity.PlatformRelativePath = StringHelpers.Combine(webEntity.ServerRelativeUrl, oldEntity.FolderPath, oldEntity.EntityName);
					if (null != newEntity && string.IsNullOrEmpty(newEntity.PlatformRelativePath))
						newEntity.PlatformRelativePath = StringHelpers.Combine(webEntity.ServerRelativeUrl, newEntity.FolderPath, newEntity.EntityName);

					// The old location is tried first, and the new location only if nothing exists
					// at the old one, which lets a file that was already moved still be found.
					targetEntity = getWebFileEntity(ParentEntity, oldEntity, webEntity);
					if (null == targetEntity && null != newEntity)
						targetEntity = getWebFileEntity(ParentEntity, newEntity, webEntity);
				}
			}

			return targetEntity;
		}

		/// <summary>
		/// Builds a web-relative URL from folder path and entity name, trimmed of leading and
		/// trailing slashes, and returns a fully filled entity only when SPWeb.GetFile reports that
		/// the file exists.
		/// </summary>
		private WebFileEntity getWebFileEntity(IEntity ParentEntity, ReplicatorListItemEntity oldWebFile, ReplicatorWebEntity sourceWeb)
		{
			WebFileEntity targetEntity = null;

			try
			{
				string fileUrl = StringHelpers.Combine(oldWebFile.FolderPath, oldWebFile.EntityName).Trim('/');
				SPFile targetFile = sourceWeb.GetSPWeb().GetFile(fileUrl);
				if (targetFile.Exists)
				{
					targetEntity = new WebFileEntity();
					targetEntity.PlatformEntity = targetFile;
					targetEntity.ParentEntity = ParentEntity;
					// Filling at Contents level also uploads the file bytes through
					// createAttachment, so a successful lookup is not free.
					this.FillEntity(targetEntity, EntityFillLevel.Contents, ContentEntityFillLevel.None, string.Empty);
				}
			}
			catch (System.ArgumentException) { }

			return targetEntity;
		}

		public override void FillEntity(IEntity Entity, EntityFillLevel FillLevel, Enum EntityCustomFillLevelFlag, string AdditionalData)
		{
			if (null == Entity)
				throw new ArgumentException();

			// A parent is required because the list name and later date handling both reach the
			// web through ParentEntity.
			if (null == Entity.ParentEntity)
				ReplicatorException.ThrowException(ResourceText.GetString("CANT_FIND_PARENT"), false);

			Entity.FillLevel = FillLevel;
			Entity.ContentFillLevel = EntityCustomFillLevelFlag;

			ReplicatorListItemEntity targetEntity = (ReplicatorListItemEntity)Entity;
			SPFile targetFile = (SPFile)targetEntity.PlatformEntity;

			targetEntity.EntityId = targetFile.UniqueId;
			targetEntity.FolderPath = targetFile.ParentFolder.Url;
			targetEntity.EntityName = targetFile.Name;
			// A page counts as customized when its status is Customized or None; only Uncustomized
			// files count as template-backed.
			targetEntity.Customized = targetFile.CustomizedPageStatus == SPCustomizedPageStatus.Customized ||
				targetFile.CustomizedPageStatus == SPCustomizedPageStatus.None;
			targetEntity.SourcePath = (string)targetFile.Properties["vti_setuppath"];
			targetEntity.Created = targetFile.TimeCreated;
			targetEntity.Modified = targetFile.TimeLastModified;
			targetEntity.PlatformRelativePath = targetFile.ServerRelativeUrl.Trim('/');

			// Files outside any list have an empty ParentListId and keep no ListName; a lookup
			// ArgumentException also leaves ListName unset.
			try
			{
				if (targetFile.ParentFolder.ParentListId != Guid.Empty)
					targetEntity.ListName = targetFile.ParentFolder.ParentWeb.Lists[targetFile.ParentFolder.ParentListId].Title;
			}
			catch (System.ArgumentException) { }

			if (TestFillContents(FillLevel))
			{
				targetEntity.Attachments = new AttachmentEntity[1];
				// A web file has exactly one attachment, and its key is the entity id followed by
				// "0", so a file with id G gets the key "G0".
				targetEntity.Attachments[0] = createAttachment(string.Format("{0}0", targetEntity.EntityId), targetFile, 0);
			}
		}

		public override bool CheckForConflict(Int32 EventId, IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity, IEntity Entity)
		{
			bool hasConflict = false;

			// A conflict means the file would be renamed or moved onto a path where a file already
			// exists; when the paths differ only by outer slashes nothing is looked up.
			if (null != Entity && null != NewEntity)
			{
				if (((ReplicatorListItemEntity)Entity).PlatformRelativePath.Trim('/') != ((ReplicatorListItemEntity)NewEntity).PlatformRelativePath.Trim('/') &&
					null != FindEntity(Entity.ParentEntity, NewEntity, null))
				{
					hasConflict = true;
				}
			}

			return hasConflict;
		}

		public override void LockEntity(int EventId, IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IgnoreEvent, bool ForceAdded)
		{
			// The IgnoreEvent argument is not forwarded; this entry point always locks with
			// IgnoreEvent set to true.
			lockEntity(ParentEntity, OldEntity, NewEntity, TargetEntity, true, ForceAdded);
		}

		private void lockEntity(IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IgnoreEvent, bool ForceAdded)
		{
			// Without a target only the new name is locked, which needs NewEntity to be non-null.
			if (null == TargetEntity)
			{
				base.OperationHost.LockEntity(WEBFILE_UPDATE_EVENT, ParentEntity.EntityId, NewEntity.EntityName, IgnoreEvent, ForceAdded);
				return;
			}

			// With a target, both the old and new names are locked under the update event, and the
			// target's id is locked under the fixup and verify events.
			if (null != OldEntity)
				base.OperationHost.LockEntity(WEBFILE_UPDATE_EVENT, ParentEntity.EntityId, OldEntity.EntityName, IgnoreEvent, ForceAdded);
			if (null != NewEntity)
				base.OperationHost.LockEntity(WEBFILE_UPDATE_EVENT, ParentEntity.EntityId, NewEntity.EntityName, IgnoreEvent, ForceAdded);
			base.OperationHost.LockEntity(WEBFILE_FIXUP_EVENT, TargetEntity.EntityId, string.Empty, IgnoreEvent, ForceAdded);
			base.OperationHost.LockEntity(WEBFILE_VERIFY_EVENT, TargetEntity.EntityId, string.Empty, IgnoreEvent, ForceAdded);
		}

		public override IEntity CreateEntity(IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity)
		{
			ReplicatorListItemEntity oldEntity = (ReplicatorListItemEntity)OldEntity;
			ReplicatorListItemEntity newEntity = (ReplicatorListItemEntity)NewEntity;
			WebFileEntity createdEntity = null;
			ReplicatorWebEntity parentWebEntity = (ReplicatorWebEntity)ParentEntity;

			// Entities with attachment data are added as binary files; entities without it are
			// provisioned from their setup path.
			if (null != newEntity.Attachments)
			{
				SPFolder rootFolder = parentWebEntity.GetSPWeb().RootFolder;
				// The folder is looked up but not created, so a missing folder path throws instead
				// of producing a new folder.
				SPFolder folderForBlob = new FolderOperations(OperationHost).findFolder(newEntity.FolderPath, rootFolder, false);
				if (null == folderForBlob || !folderForBlob.Exists)
					ReplicatorException.ThrowException(ResourceText.GetString("CANT_FIND_SPECIFIED_FOLDER_PATH", new Object[] { newEntity.FolderPath }), false);
					
					
				SPFile targetFile = folderForBlob.Files.Add(newEntity.EntityName, OperationHost.GetData(newEntity.Attachments[0].Key));
				createdEntity = new WebFileEntity();
				createdEntity.PlatformEntity = targetFile;
				// ParentEntity must be set before setWebFileDateTime, which casts it to the parent
				// web to reach its site connection.
				createdEntity.ParentEntity = ParentEntity;
				// Dates are applied before FillEntity so that the filled Created and Modified
				// values come from the file after the update.
				this.setWebFileDateTime(createdEntity, oldEntity, newEntity);
				this.FillEntity(createdEntity, EntityFillLevel.Contents, ContentEntityFillLevel.None, string.Empty);
				lockEntity(ParentEntity, OldEntity, NewEntity, createdEntity, true, false);
			}
			else
			{
				bool created = false;

				if (!string.IsNullOrEmpty(newEntity.SourcePath))
				{
					createdEntity = new WebFileEntity();
					// Provisioning here overwrites an existing file only when it is not
					// customized; a customized file, or one that provisioning did not produce,
					// leaves PlatformEntity null.
					createdEntity.PlatformEntity = GhostFile(newEntity.SourcePath, parentWebEntity.GetSPWeb(), newEntity.FolderPath, newEntity.EntityName, false, FileProvisionMode.OverwriteExistingIfNotCustomized);
					if (null != createdEntity.PlatformEntity)
					{
						createdEntity.ParentEntity = ParentEntity;
						this.FillEntity(createdEntity, EntityFillLevel.Contents, ContentEntityFillLevel.None, string.Empty);
						// Any lock the host already holds is released before the new file's locks
						// are taken.
						base.OperationHost.Unlock();
						lockEntity(ParentEntity, OldEntity, NewEntity, createdEntity, true, false);
						created = true;
					}
				}

				// Failing to provision throws at Warning level and not as an error, so no entity
				// is returned.
				if (!created)
				{
					Brabefen.Replicator.ReplicatorException.ThrowException(ResourceText.GetString("UNABLE_TO_UPDATE_UNCUSTOMIZED_FILE"), Brabefen.Replicator.ReplicatorException.Level.Warning);
				}
			}

			return createdEntity;
		}

		public override IEntity UpdateEntity(IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IsNew)
		{
			ReplicatorListItemEntity oldEntity = (ReplicatorListItemEntity)OldEntity;
			ReplicatorListItemEntity newEntity = (ReplicatorListItemEntity)NewEntity;
			ReplicatorListItemEntity targetEntity = (ReplicatorListItemEntity)TargetEntity;
			SPFile targetFile = (SPFile)targetEntity.PlatformEntity;

			if (null != newEntity.Attachments)
			{
				// The exception handler leaves isUpdatable false, so any error while checking
				// views still lets the content be saved.
				bool isUpdatable = false;
				try
				{
					if (null != targetFile.ParentFolder && targetFile.ParentFolder.ParentListId != Guid.Empty)
						isUpdatable = CheckForView(targetFile);
				}
				catch { }

				// Content is not overwritten when the file is one of its list's view pages, or
				// when IsNew is set, because CreateEntity has just written the same bytes.
				if (!isUpdatable && !IsNew)
					targetFile.SaveBinary(OperationHost.GetData(newEntity.Attachments[0].Key));
			}
			else if (targetFile.CustomizedPageStatus == SPCustomizedPageStatus.Customized)
				targetFile.RevertContentStream();

			// The paths compared here are the target's, which FillEntity stored without outer
			// slashes, and the new one, which FindEntity may have built; a difference triggers a
			// MoveTo.
			if (targetEntity.PlatformRelativePath != newEntity.PlatformRelativePath)
			{
				// Only move if name or location has changed. Saves a few cycles.
				targetFile.MoveTo(StringHelpers.Combine(newEntity.FolderPath, newEntity.EntityName));
				// A refill after the move updates FolderPath, EntityName and PlatformRelativePath
				// to the new location.
				this.FillEntity(targetEntity, EntityFillLevel.Contents, ContentEntityFillLevel.None, string.Empty);
			}

			setWebFileDateTime(targetEntity, oldEntity, newEntity);
			return targetEntity;
		}

		public override void DeleteEntity(IEntity OldEntity, IEntity TargetEntity)
		{
			SPFile targetFile = (SPFile)((ReplicatorListItemEntity)TargetEntity).PlatformEntity;
			// Deletion goes through the parent folder's file collection using the file's URL.
			targetFile.ParentFolder.Files.Delete(targetFile.Url);
		}

		public override void CascadeEntity(Int32 EventId, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, Boolean ForceAdd, string QueueSetName, System.Guid ClassificationId)
		{
			// The host lock is released first, then the entity is re-locked with IgnoreEvent false
			// before the event is queued in the web event group.
			base.OperationHost.Unlock();

			lockEntity(TargetEntity.ParentEntity, OldEntity, NewEntity, TargetEntity, false, ForceAdd);

			base.OperationHost.AddEvent(OldEntity, TargetEntity, Lorvevex.Replicator.EventGroupIds.WebEvents, EventId, string.Empty, ForceAdd, QueueSetName, ClassificationId);
		}

		#endregion OperationBase Overloads

		#region Supporting Methods

		private AttachmentEntity createAttachment(string LocatorKey, SPFile File, int Ordinal)
		{
			AttachmentEntity attachmentEntity = null;

			// The stream is opened before the checkout wait and is the one handed to PutData, so
			// its Length later gives FileSize.
			using (Stream stream = File.OpenBinaryStream())
			{
				DateTime startDT = DateTime.Now;
				TimeSpan diff = DateTime.Now - startDT;

				if (GeneralSettings.TraceInfo)
					GeneralSettings.TraceExecution("ListItemEvent::extractFile", "Start - Check for ShortTerm lock");

				// While a short-term checkout is found, the code sleeps and checks again; once the
				// time limit passes it stops waiting and uses the file as it is.
				while (diff.TotalSeconds <= EXTRACT_DATA_MAX_TIMEOUT)
				{

					if (File.CheckOutStatus == SPFile.SPCheckOutStatus.ShortTerm)
					{
						if (GeneralSettings.TraceInfo)
							GeneralSettings.TraceExecution("ListItemEvent::extractFile", "ShortTerm lock found. Pausing.");

						Thread.Sleep(EXTRACT_DATA_RETRY_WINDOW);

						diff = DateTime.Now - startDT;
					
						//Refresh File Object
						File = File.Item.ParentList.Items[File.UniqueId].File;
					}
					else
						break;
				}

				attachmentEntity = new AttachmentEntity();
				attachmentEntity.Key = LocatorKey;

				//Optimize Zip document (if reqd)
				bool zipFile = false; short rezipCompressionLevel = -1;
				// Zip re-compression only happens when the name is recognised as zip-based and the
				// setting is enabled; otherwise PutData gets false and a compression level of -1.
				if (ZipHelper.isZipCompressedFile(File.Name) && OperationHost.GetConfiguration<bool>("Replicator.Settings.GeneralSettings.EnableZipFileFormatOptimizationProcessing"))
				{
					zipFile = true;
					rezipCompressionLevel = OperationHost.GetConfiguration<short>("Replicator.Settings.GeneralSettings.DocxRezipCompressionLevel");

				}
				OperationHost.PutData(attachmentEntity.Key, File.Name, stream, zipFile, rezipCompressionLevel);
																
				SPUser author = null;
				SPUser editor = null;

				// Each user lookup is guarded separately, so a missing author does not stop the
				// editor being recorded.
				try
				{
					author = File.Author;
				}
				catch (SPException) { } // de-activated users
				try
				{
					editor = File.ModifiedBy;
				}
				catch (SPException) { } // de-activated users

				attachmentEntity.EntityName = File.Name;
				attachmentEntity.Ordinal = Ordinal;
				attachmentEntity.Created = File.TimeCreated;
				attachmentEntity.Modified = File.TimeLastModified;
				attachmentEntity.AuthorEntity = setUser(author);
				attachmentEntity.EditorEntity = setUser(editor);
				attachmentEntity.FileSize = stream.Length;
			}

			return attachmentEntity;
		}

		/// <summary>
		/// A null user still gives an entity, but with no name, login or email, so callers never
		/// receive null.
		/// </summary>
		private ReplicatorUserEntity setUser(SPUser User)
		{
			ReplicatorUserEntity userEntity = new ReplicatorUserEntity();
			if (null != User)
			{
				userEntity.DisplayName = User.Name;
				userEntity.EntityName = User.LoginName;
				userEntity.EmailAddress = User.Email;
			}
			return userEntity;
		}

		/// <summary>
		/// Returns true only when the file's URL matches the URL of one of its parent list's views,
		/// ignoring case; files outside a list, or in a list that cannot be opened, return false.
		/// </summary>
		private static bool CheckForView(SPFile File)
		{
			bool isUpdatable = false;
			Guid parentListId = File.ParentFolder.ParentListId;
			SPList targetList = null;
			try
			{
				if (parentListId != Guid.Empty)
					targetList = File.ParentFolder.ParentWeb.Lists[parentListId];
			}
			catch (SPException) { }

			if (null != targetList)
			{
				foreach (SPView view in targetList.Views)
					if (view.Url.ToUpper() == File.Url.ToUpper())
					{
						isUpdatable = true;
						break;
					}
			}

			return isUpdatable;
		}

		/// <summary>
		/// Both dates must be set; if either still holds DateTime.MinValue nothing is written.
		/// </summary>
		protected void setWebFileDateTime(ReplicatorListItemEntity File, ReplicatorListItemEntity OldFile, ReplicatorListItemEntity NewFile)
		{
			if (NewFile.Created == DateTime.MinValue || NewFile.Modified == DateTime.MinValue)
				// no point resetting dates to currently unset values
				return;

			ReplicatorWebEntity webEntity = (ReplicatorWebEntity)File.ParentEntity;
			var lSomArtifact = (ISOMConnectionArtifact)OperationHost.Connection.FetchConnectionArtifactForEntity(webEntity.ParentSite);
			// The update is done by the connection artifact for the parent web's site; if the
			// connection returns no artifact, the dates are left as they are.
			if (null != lSomArtifact) lSomArtifact.UpdateFile(File, OldFile, NewFile);
		}

		/// <summary>
		/// SkipIfExists sets IgnoreIfAlreadyExists to TRUE in the module XML, and the two Overwrite
		/// modes delete an existing file before provisioning; ThrowIfExists does neither here.
		/// </summary>
		private enum FileProvisionMode
		{
			ThrowIfExists,
			SkipIfExists,
			OverwriteExisting,
			OverwriteExistingIfNotCustomized
		}

		/// <summary>
		/// 'Ghostify' file.
		/// </summary>
		/// <param name="SourceFileTemplateRelPath">Path to use as ghost source - relative to TEMPLATE folder on file system.</param>
		/// <param name="TargetWebsite">Target website containing target file to update as ghost file.</param>
		/// <param name="TargetFolderRelUrl">Folder in target website containing target file to update as ghost file.</param>
		/// <param name="DifferentTargetFileNameOrNull">File name to use if different to existing name in target website or file creation in library not required - leave blank if not required.</param>
		/// <param name="CreateListItem">True if creating this file in a library and need to create a list item, else false.</param>
		/// <param name="Mode">How to handle overwriting existing files, even the SharePoint versions.</param>
		private static SPFile GhostFile(string SourceFileTemplateRelPath, SPWeb TargetWebsite, string TargetFolderRelUrl, string DifferentTargetFileNameOrNull, bool CreateListItem, FileProvisionMode Mode)
		{
			SPFile targetFileAfterGhosting = null;

			// The provisioning call is reached through reflection on a non-public SPWeb Request
			// property and the SPRequest type, which is loaded with throwOnError set so a missing
			// type throws at once.
			Type spRequestType = typeof(SPWeb).Assembly.GetType("Microsoft.SharePoint.Library.SPRequest", true);
			MethodInfo methodInfo = spRequestType.GetMethod("EnableModuleFromXml");
			// An assembly major version above 12 selects the six-argument form of
			// EnableModuleFromXml; otherwise the three-argument form is used.
			bool isSP2010OrLater = spRequestType.Assembly.GetName().Version.Major > 12;
			PropertyInfo requestPropInfo = typeof(SPWeb).GetProperty("Request", BindingFlags.Instance | BindingFlags.NonPublic);

			string sourceFileName = System.IO.Path.GetFileName(SourceFileTemplateRelPath);
			var tmpTargetFileName = string.IsNullOrEmpty(DifferentTargetFileNameOrNull) ? sourceFileName : DifferentTargetFileNameOrNull;
			string templateFolder = SPUtility.GetGenericSetupPath("TEMPLATE");
			string sourceFolder = System.IO.Path.GetDirectoryName(SourceFileTemplateRelPath);
			string websiteUrl = TargetWebsite.Url;
			// The module XML places the file at the target folder; Path holds only the source file
			// name because the source folder is passed separately, and Type becomes Ghostable or
			// GhostableInLibrary.
			string xmlConfig = string.Format
			(
				@"<Module Name=""TemporaryProvisioningModule"" Url=""{0}"" xmlns=""http://schemas.microsoft.com/sharepoint/"">
                                                <File Url=""{1}"" Path=""{2}"" Type=""Ghostable{3}"" IgnoreIfAlreadyExists=""{4}"" />
                                            </Module>",
				TargetFolderRelUrl.Trim('/'),
				tmpTargetFileName,
				sourceFileName,

				CreateListItem ? "InLibrary" : string.Empty,
				Mode == FileProvisionMode.SkipIfExists ? "TRUE" : "FALSE"
			);

			string resultingFileUrl = StringHelpers.Combine(TargetWebsite.Url, TargetFolderRelUrl, tmpTargetFileName);

			if (Mode == FileProvisionMode.OverwriteExisting || Mode == FileProvisionMode.OverwriteExistingIfNotCustomized)
			{
				targetFileAfterGhosting = TargetWebsite.GetFile(resultingFileUrl);
				if (null != targetFileAfterGhosting && targetFileAfterGhosting.Exists)
				{
					// In the not-customized mode a customized existing file is left untouched and
					// null is returned before anything is deleted.
					if (Mode == FileProvisionMode.OverwriteExistingIfNotCustomized && targetFileAfterGhosting.CustomizedPageStatus == SPCustomizedPageStatus.Customized)
						return null;

					targetFileAfterGhosting.Delete();
				}
			}

			object request = requestPropInfo.GetValue(TargetWebsite, null);
			try
			{
				if (isSP2010OrLater)
					methodInfo.Invoke(request, new object[] { templateFolder, sourceFolder, websiteUrl, xmlConfig, false, null });
				else
					methodInfo.Invoke(request, new object[] { sourceFolder, websiteUrl, xmlConfig });
			}
			catch (TargetInvocationException ex)
			{
				// The reflected call wraps its errors, so the inner exception's message is placed
				// in a message naming the file, folder and web.
				throw new ApplicationException(string.Format("Error provisioning file '{0}' at '{1}' in website at '{2}' - {3}", tmpTargetFileName, TargetFolderRelUrl, TargetWebsite.Url, (ex.InnerException ?? ex).Message), ex.InnerException);
			}

			// The file is fetched again after provisioning, and null is returned if it still does
			// not exist.
			targetFileAfterGhosting = TargetWebsite.GetFile(resultingFileUrl);
			if (!targetFileAfterGhosting.Exists)
			{
				targetFileAfterGhosting = null;
			}

			return targetFileAfterGhosting;
		}

		#endregion Supporting Methods

		#endregion Instance methods
	}
}
