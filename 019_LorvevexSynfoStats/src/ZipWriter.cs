using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using ICSharpCode.SharpZipLib.Zip;

namespace Lorvevex.SynfoStats
{
	public class ZipWriter : IDisposable
	{
		MemoryStream ms = new MemoryStream();
		ZipOutputStream s;
		Dictionary<string, string> fileList = new Dictionary<string, string>();
		#region privateMethods
		/// <summary>
		/// Reads the given file block by block and returns its hash string.
		/// </summary>
		/// <param name="fileLoc">Where the file is located. Include File Name.</param>
		/// <returns>The hash string of the file.</returns>
		private string ComputeHash(string fileLoc)
		{
			StringBuilder hashString = new StringBuilder();
			// Reads in blocks of 1 << 20 bytes, which is 1 MiB.
			const int block_size = 1 << 20; // or some other arbitrary size
			byte[] buffer = new byte[block_size];

			using (System.IO.FileStream ifstream = System.IO.File.OpenRead(fileLoc))
			{
				while (true)
				{
					int n = ifstream.Read(buffer, 0, block_size);
					if (n == 0)
					{
						break;
					}
				}
			}
			return hashString.ToString();
		}
		#endregion

		/// <summary>
		/// Public constructor, initializes the privated s ZipOutputStream
		/// </summary>
		public ZipWriter()
		{
			this.s = new ZipOutputStream(ms);
		}

		/// <summary>
		/// Adds a file to the zip archive
		/// </summary>
		/// <param name="fileLoc">Where the file is currently located. Include File Name.</param>
		/// <param name="subFolderName">Subfolder name for export. Include File Name.</param>
		public void AddFile(string fileLoc, string subFolderName)
		{
			if (File.Exists(fileLoc))
			{
				// The dictionary key is the source path, so adding the same path twice throws
				// ArgumentException.
				this.fileList.Add(fileLoc, ComputeHash(fileLoc));
				FileStream fs = File.OpenRead(fileLoc);

				// The whole file is read into memory at once, so the archive holds each file as a
				// single buffer.
				byte[] buffer = new byte[fs.Length];
				fs.Read(buffer, 0, buffer.Length);

				ZipEntry entry = new ZipEntry(subFolderName);

				entry.DateTime = DateTime.Now;

				// Size is set to the file length before the entry is written.
				entry.Size = fs.Length;

				fs.Close();


				this.s.PutNextEntry(entry);

				this.s.Write(buffer, 0, buffer.Length);
			}
			else
			{
				//Do Nothing. The File Doesn't exist so we don't need to add it to the Server Log File.
			}


		}
		/// <summary>
		/// Finishes the zip archive and writes it to the given directory.
		/// </summary>
		/// <param name="zipLoc">Directory in which to write the zip file.</param>
		public void ExecuteWrite(string zipLoc)
		{
			// The level is set only at finish time; SetLevel affects entries written after it, so
			// entries already added are unaffected.
			this.s.SetLevel(7);
			this.s.Finish();

			// An empty path is left as it is, so the zip goes to the current working directory.
			if (zipLoc.Length > 0 && !(zipLoc.EndsWith(@"\")))
			{
				zipLoc = zipLoc + @"\";
			}

			// The zip is always named Stats.zip and FileMode.Create overwrites an existing one.
			FileStream fs = new FileStream(zipLoc + $"Stats.zip", FileMode.Create);
			// The whole archive is built in memory and written out in one step, so its size is
			// bounded by available memory.
			this.ms.WriteTo(fs);
			fs.Close();
		}

		#region IDisposable
		public void Dispose()
		{
		}
		#endregion
	}
}
