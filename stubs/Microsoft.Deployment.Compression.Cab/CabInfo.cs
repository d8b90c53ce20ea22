// Stand-in for WiX DTF Microsoft.Deployment.Compression.Cab.CabInfo: packs a folder into a cabinet file and unpacks it.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Microsoft.Deployment.Compression.Cab
{
    /// <summary>
    /// A cabinet file on disk. Pack writes one cabinet folder holding every file, in stored blocks
    /// (CompressionLevel.None) or MSZIP blocks of at most 32 KB that are each compressed on their
    /// own; Unpack reads stored and MSZIP cabinets whose blocks stand alone.
    /// </summary>
    public class CabInfo
    {
        private const int BLOCK_SIZE = 32768;
        private const ushort COMPRESS_NONE = 0;
        private const ushort COMPRESS_MSZIP = 1;
        private const ushort ATTRIB_ARCHIVE = 0x20;
        private const ushort ATTRIB_NAME_IS_UTF = 0x80;

        private readonly string _path;

        public CabInfo(string path)
        {
            if (path == null)
                throw new ArgumentNullException("path");
            _path = path;
        }

        /// <summary>
        /// Packs the files of a folder (and of its subfolders when asked) into this cabinet,
        /// replacing the file if it exists.
        /// </summary>
        public void Pack(string sourceDirectory, bool includeSubdirectories, CompressionLevel compLevel, EventHandler<ArchiveProgressEventArgs> progressHandler)
        {
            // The progressHandler argument is never called in this stub, unlike DTF's
            // CabInfo.Pack, which raises progress events through it while the cabinet is written.
            DirectoryInfo source = new DirectoryInfo(sourceDirectory);
            if (!source.Exists)
                throw new DirectoryNotFoundException(sourceDirectory);

            FileInfo[] files = source.GetFiles("*", includeSubdirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            Array.Sort(files, (a, b) => string.CompareOrdinal(a.FullName, b.FullName));
            ushort typeCompress = compLevel == CompressionLevel.None ? COMPRESS_NONE : COMPRESS_MSZIP;

            // The folder's data: every file's bytes one after the other, cut into blocks.
            MemoryStream folderData = new MemoryStream();
            MemoryStream fileEntries = new MemoryStream();
            BinaryWriter entries = new BinaryWriter(fileEntries);
            foreach (FileInfo file in files)
            {
                string name = file.FullName.Substring(source.FullName.TrimEnd(Path.DirectorySeparatorChar).Length + 1)
                    .Replace(Path.DirectorySeparatorChar, '\\');
                bool ascii = true;
                foreach (char c in name)
                    if (c > 127) ascii = false;
                byte[] content = File.ReadAllBytes(file.FullName);
                DateTime written = file.LastWriteTime;

                entries.Write((uint)content.Length);
                entries.Write((uint)folderData.Length);
                entries.Write((ushort)0);
                entries.Write((ushort)(((written.Year - 1980) << 9) | (written.Month << 5) | written.Day));
                entries.Write((ushort)((written.Hour << 11) | (written.Minute << 5) | (written.Second / 2)));
                entries.Write((ushort)(ATTRIB_ARCHIVE | (ascii ? 0 : ATTRIB_NAME_IS_UTF)));
                entries.Write((ascii ? Encoding.ASCII : Encoding.UTF8).GetBytes(name));
                entries.Write((byte)0);
                folderData.Write(content, 0, content.Length);
            }
            entries.Flush();

            List<byte[]> blocks = new List<byte[]>();
            List<int> blockSizes = new List<int>();
            byte[] all = folderData.ToArray();
            for (int offset = 0; offset < all.Length; offset += BLOCK_SIZE)
            {
                int count = Math.Min(BLOCK_SIZE, all.Length - offset);
                blocks.Add(typeCompress == COMPRESS_NONE ? slice(all, offset, count) : deflateBlock(all, offset, count));
                blockSizes.Add(count);
            }

            const int HEADER_SIZE = 36;
            const int FOLDER_SIZE = 8;
            uint coffFiles = HEADER_SIZE + FOLDER_SIZE;
            uint coffCabStart = coffFiles + (uint)fileEntries.Length;
            uint cbCabinet = coffCabStart;
            foreach (byte[] block in blocks)
                cbCabinet += 8 + (uint)block.Length;

            using (BinaryWriter writer = new BinaryWriter(File.Create(_path)))
            {
                writer.Write(Encoding.ASCII.GetBytes("MSCF"));
                writer.Write(0u);
                writer.Write(cbCabinet);
                writer.Write(0u);
                writer.Write(coffFiles);
                writer.Write(0u);
                writer.Write((byte)3);
                writer.Write((byte)1);
                writer.Write((ushort)1);
                writer.Write((ushort)files.Length);
                writer.Write((ushort)0);
                writer.Write((ushort)0);
                writer.Write((ushort)0);

                writer.Write(coffCabStart);
                writer.Write((ushort)blocks.Count);
                writer.Write(typeCompress);

                writer.Write(fileEntries.ToArray());

                for (int i = 0; i < blocks.Count; i++)
                {
                    byte[] sizes = new byte[4];
                    BitConverter.GetBytes((ushort)blocks[i].Length).CopyTo(sizes, 0);
                    BitConverter.GetBytes((ushort)blockSizes[i]).CopyTo(sizes, 2);
                    writer.Write(checksum(sizes, 0, 4, checksum(blocks[i], 0, blocks[i].Length, 0)));
                    writer.Write((ushort)blocks[i].Length);
                    writer.Write((ushort)blockSizes[i]);
                    writer.Write(blocks[i]);
                }
            }
        }

        /// <summary>
        /// Unpacks every file of this cabinet into a folder, which is created when missing.
        /// </summary>
        public void Unpack(string destDirectory)
        {
            byte[] cab = File.ReadAllBytes(_path);
            if (cab.Length < 36 || Encoding.ASCII.GetString(cab, 0, 4) != "MSCF")
                throw new InvalidDataException("Not a cabinet file: " + _path);

            uint coffFiles = BitConverter.ToUInt32(cab, 16);
            ushort cFolders = BitConverter.ToUInt16(cab, 26);
            ushort cFiles = BitConverter.ToUInt16(cab, 28);
            ushort flags = BitConverter.ToUInt16(cab, 30);
            int position = 36;
            int cbCFFolder = 0;
            int cbCFData = 0;
            if ((flags & 0x0004) != 0)
            {
                // Reserved areas: the header's own, and the per-folder and per-block sizes.
                ushort cbCFHeader = BitConverter.ToUInt16(cab, 36);
                cbCFFolder = cab[38];
                cbCFData = cab[39];
                position = 40 + cbCFHeader;
            }
            if ((flags & 0x0001) != 0)
                position = skipString(cab, skipString(cab, position));
            if ((flags & 0x0002) != 0)
                position = skipString(cab, skipString(cab, position));

            // Each folder's data, uncompressed.
            List<byte[]> folders = new List<byte[]>();
            for (int f = 0; f < cFolders; f++)
            {
                int entry = position + f * (8 + cbCFFolder);
                int block = (int)BitConverter.ToUInt32(cab, entry);
                ushort cCFData = BitConverter.ToUInt16(cab, entry + 4);
                ushort typeCompress = (ushort)(BitConverter.ToUInt16(cab, entry + 6) & 0x000F);
                MemoryStream data = new MemoryStream();
                for (int b = 0; b < cCFData; b++)
                {
                    ushort cbData = BitConverter.ToUInt16(cab, block + 4);
                    ushort cbUncomp = BitConverter.ToUInt16(cab, block + 6);
                    int start = block + 8 + cbCFData;
                    // Only stored and MSZIP folders are read here, and any other type throws
                    // NotSupportedException. DTF's Unpack hands decompression to the system
                    // cabinet library, which also reads LZX and Quantum folders.
                    if (typeCompress == COMPRESS_NONE)
                        data.Write(cab, start, cbData);
                    else if (typeCompress == COMPRESS_MSZIP)
                        inflateBlock(cab, start, cbData, cbUncomp, data);
                    else
                        throw new NotSupportedException("Cabinet compression type " + typeCompress + " is not supported.");
                    block = start + cbData;
                }
                folders.Add(data.ToArray());
            }

            Directory.CreateDirectory(destDirectory);
            position = (int)coffFiles;
            for (int i = 0; i < cFiles; i++)
            {
                uint cbFile = BitConverter.ToUInt32(cab, position);
                uint uoffFolderStart = BitConverter.ToUInt32(cab, position + 4);
                ushort iFolder = BitConverter.ToUInt16(cab, position + 8);
                ushort attribs = BitConverter.ToUInt16(cab, position + 14);
                int nameEnd = Array.IndexOf(cab, (byte)0, position + 16);
                string name = ((attribs & ATTRIB_NAME_IS_UTF) != 0 ? Encoding.UTF8 : Encoding.Default)
                    .GetString(cab, position + 16, nameEnd - position - 16);
                position = nameEnd + 1;

                string target = Path.Combine(destDirectory, name.Replace('\\', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Extracted files keep the time they are written. The stored date, time and
                // attributes are read past but never applied, whereas DTF's Unpack sets each
                // file's last write time and attributes from its cabinet entry.
                using (FileStream output = File.Create(target))
                    output.Write(folders[iFolder], (int)uoffFolderStart, (int)cbFile);
            }
        }

        /// <summary>
        /// The cabinet checksum: the bytes taken four at a time as little-endian words and XORed
        /// together, the last one to three bytes as one more word.
        /// </summary>
        private static uint checksum(byte[] data, int offset, int count, uint seed)
        {
            uint csum = seed;
            int i = offset;
            for (int words = count / 4; words > 0; words--, i += 4)
                csum ^= (uint)(data[i] | (data[i + 1] << 8) | (data[i + 2] << 16) | (data[i + 3] << 24));
            uint rest = 0;
            switch (count % 4)
            {
                case 3: rest |= (uint)data[i++] << 16; goto case 2;
                case 2: rest |= (uint)data[i++] << 8; goto case 1;
                case 1: rest |= data[i]; break;
            }
            return csum ^ rest;
        }

        private static int skipString(byte[] cab, int position)
        {
            return Array.IndexOf(cab, (byte)0, position) + 1;
        }

        private static byte[] slice(byte[] data, int offset, int count)
        {
            byte[] part = new byte[count];
            Buffer.BlockCopy(data, offset, part, 0, count);
            return part;
        }

        /// <summary>
        /// An MSZIP block: the "CK" signature, then the block deflated on its own.
        /// </summary>
        private static byte[] deflateBlock(byte[] data, int offset, int count)
        {
            MemoryStream block = new MemoryStream();
            block.WriteByte((byte)'C');
            block.WriteByte((byte)'K');
            using (DeflateStream deflate = new DeflateStream(block, System.IO.Compression.CompressionLevel.Optimal, true))
                deflate.Write(data, offset, count);
            return block.ToArray();
        }

        private static void inflateBlock(byte[] cab, int start, int cbData, int cbUncomp, Stream output)
        {
            if (cab[start] != (byte)'C' || cab[start + 1] != (byte)'K')
                throw new InvalidDataException("MSZIP block without its signature.");
            byte[] buffer = new byte[cbUncomp];
            using (DeflateStream inflate = new DeflateStream(new MemoryStream(cab, start + 2, cbData - 2), CompressionMode.Decompress))
            {
                int read = 0;
                int n;
                while (read < cbUncomp && (n = inflate.Read(buffer, read, cbUncomp - read)) > 0)
                    read += n;
                if (read != cbUncomp)
                    throw new InvalidDataException("MSZIP block shorter than its stated size.");
            }
            output.Write(buffer, 0, cbUncomp);
        }
    }
}
