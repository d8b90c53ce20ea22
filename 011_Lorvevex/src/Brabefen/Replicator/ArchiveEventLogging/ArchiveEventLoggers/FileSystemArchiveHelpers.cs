using System;
using System.Text;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;
using System.IO;

namespace Brabefen.Replicator.ArchiveEventLogging.ArchiveEventLoggers
{
	internal class FileSystemArchiveHelpers
	{
		#region Internal Methods

			/// <summary>
			/// Creates the given directory if it does not exist yet
			/// </summary>
			internal void createDirectory(string DirPath, string DirName)
			{
				Lorvevex.Replicator.Replicator Replicator = new Lorvevex.Replicator.Replicator();
				// Existence check and creation run under the admin identity, which is restored
				// when the method exits, whether or not an exception is thrown.
				Replicator.Impersonator.ImpersonateAdmin();
				try
				{
				bool DirExists = Directory.Exists(DirPath);
				if (!DirExists)
				{
					try
					{
						Uri DirUri = new Uri(DirPath);
						// A UNC path with only two segments names a share root, which cannot be
						// created, so this fails early.
						if (DirUri.IsUnc && DirUri.Segments.Length == 2)
						{
							//UNC paths cannot be create don't even try
							throw new ReplicatorException(ResourceText.GetString("ERR_CREATING_FLDR", DirName));
						}
						Directory.CreateDirectory(DirPath);
						if (!Directory.Exists(DirPath))
						{
							throw new ReplicatorException(ResourceText.GetString("ERR_CREATING_FLDR", DirName));
						}
					}
					catch
					{
						// Every failure, including an invalid URI, is reported as the same folder
						// creation error naming DirName.
						throw new ReplicatorException(ResourceText.GetString("ERR_CREATING_FLDR", DirName));
					}
				}
				}
				finally
				{
					Replicator.Impersonator.RevertToPreviousIdentity();
				}
			}

		#endregion
	}
}
