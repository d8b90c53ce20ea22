// Stand-in for the managed Remote Differential Compression wrapper (Microsoft.RDC over msrdc.dll): block signatures of a file and the list of blocks a target needs from its seed and its source.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace Microsoft.RDC
{
    /// <summary>
    /// Where a needed block comes from: the source file (a literal block) or the seed file.
    /// </summary>
    public enum RdcNeedType
    {
        RdcNeedSourceData = 0,
        RdcNeedTargetData = 1,
        RdcNeedSeedData = 2,
        /// <summary>A block sent as it is, which is source data.</summary>
        literal = RdcNeedSourceData
    }

    /// <summary>
    /// One block of the target: its length and where it starts in the file it comes from.
    /// </summary>
    [Serializable]
    public struct RdcNeed
    {
        public RdcNeedType blockType;
        public ulong fileOffset;
        public ulong blockLength;
    }

    /// <summary>
    /// Signature of one block of a file: where it starts, how long it is and its hash.
    /// </summary>
    [Serializable]
    public class Signature
    {
        public Signature(ulong Offset, uint Length, byte[] Hash)
        {
            this.Offset = Offset;
            this.Length = Length;
            this.Hash = Hash;
        }

        public ulong Offset { get; private set; }
        public uint Length { get; private set; }
        public byte[] Hash { get; private set; }

        internal string Key
        {
            get { return Convert.ToBase64String(Hash) + ":" + Length; }
        }
    }

    /// <summary>
    /// The block signatures of a file, in file order.
    /// </summary>
    [Serializable]
    public class SignatureCollection : CollectionBase
    {
        public Signature this[int index]
        {
            get { return (Signature)List[index]; }
        }

        public int Add(Signature Signature)
        {
            return List.Add(Signature);
        }
    }

    /// <summary>
    /// The signatures of a file together with the file they describe and its length.
    /// </summary>
    [Serializable]
    public class SignatureManifest
    {
        public SignatureCollection Signatures;
        public string File;
        public long FileLength;
    }

    /// <summary>
    /// Version of the differential compression in use.
    /// </summary>
    public class RdcVersion
    {
        public RdcVersion(uint CurrentVersion, uint MinimumCompatibleAppVersion)
        {
            this.CurrentVersion = CurrentVersion;
            this.MinimumCompatibleAppVersion = MinimumCompatibleAppVersion;
        }

        public uint CurrentVersion { get; private set; }
        public uint MinimumCompatibleAppVersion { get; private set; }
    }

    public class RdcException : Exception
    {
        public RdcException(string Message, params object[] Args)
            : base(Args == null || Args.Length == 0 ? Message : string.Format(Message, Args))
        {
        }
    }

    /// <summary>
    /// Signatures and need lists. Files are cut into blocks where a rolling hash of the last bytes
    /// hits a boundary pattern, so an insertion only changes the blocks around it; each block is
    /// known by its MD5 hash.
    /// </summary>
    public class RdcServices
    {
        /// <summary>Version 1.0 of the signature and need list format.</summary>
        private const uint RDC_VERSION = 0x00010000;

        private const int WINDOW = 48;
        private const int MIN_BLOCK = 2048;
        private const int MAX_BLOCK = 65536;
        /// <summary>A boundary falls where the low 13 bits of the rolling hash are all set: 8 KB blocks on average.</summary>
        private const uint BOUNDARY_MASK = 0x1FFF;

        public static RdcVersion GetRdcVersion()
        {
            return new RdcVersion(RDC_VERSION, RDC_VERSION);
        }

        /// <summary>
        /// The block signatures of a stream, read from its start; the position is left at its end.
        /// </summary>
        public SignatureCollection GenerateSignatures(Stream Data)
        {
            SignatureCollection signatures = new SignatureCollection();
            Data.Position = 0;
            using (MD5 md5 = MD5.Create())
            {
                byte[] buffer = new byte[MAX_BLOCK];
                byte[] window = new byte[WINDOW];
                int blockLength = 0;
                ulong blockOffset = 0;
                uint hash = 0;
                int value;
                while ((value = Data.ReadByte()) != -1)
                {
                    byte b = (byte)value;
                    buffer[blockLength] = b;
                    // Rolling hash over the last WINDOW bytes: the byte leaving the window is
                    // taken out before the new one is added.
                    byte leaving = window[blockLength % WINDOW];
                    window[blockLength % WINDOW] = b;
                    hash = (hash << 1 | hash >> 31) ^ rotate(leaving, WINDOW) ^ b;
                    blockLength++;

                    if ((blockLength >= MIN_BLOCK && (hash & BOUNDARY_MASK) == BOUNDARY_MASK) || blockLength == MAX_BLOCK)
                    {
                        signatures.Add(new Signature(blockOffset, (uint)blockLength, md5.ComputeHash(buffer, 0, blockLength)));
                        blockOffset += (ulong)blockLength;
                        blockLength = 0;
                        hash = 0;
                        Array.Clear(window, 0, WINDOW);
                    }
                }
                if (blockLength > 0)
                    signatures.Add(new Signature(blockOffset, (uint)blockLength, md5.ComputeHash(buffer, 0, blockLength)));
            }
            return signatures;
        }

        /// <summary>
        /// The blocks that rebuild the source file: each source block the seed also holds is taken
        /// from the seed, every other one from the source; neighbouring blocks from the same place
        /// are joined. Returns an ArrayList of RdcNeed in source order.
        /// </summary>
        public ArrayList CreateNeedsList(SignatureCollection SeedSignatures, SignatureCollection SourceSignatures)
        {
            if (SourceSignatures == null)
                throw new RdcException("No source signatures.");

            Dictionary<string, Signature> seedBlocks = new Dictionary<string, Signature>();
            if (SeedSignatures != null)
            {
                foreach (Signature signature in SeedSignatures)
                {
                    if (!seedBlocks.ContainsKey(signature.Key))
                        seedBlocks.Add(signature.Key, signature);
                }
            }

            ArrayList needs = new ArrayList();
            foreach (Signature signature in SourceSignatures)
            {
                Signature seedBlock;
                RdcNeed need = new RdcNeed();
                need.blockLength = signature.Length;
                if (seedBlocks.TryGetValue(signature.Key, out seedBlock))
                {
                    need.blockType = RdcNeedType.RdcNeedSeedData;
                    need.fileOffset = seedBlock.Offset;
                }
                else
                {
                    need.blockType = RdcNeedType.RdcNeedSourceData;
                    need.fileOffset = signature.Offset;
                }

                if (needs.Count > 0)
                {
                    RdcNeed last = (RdcNeed)needs[needs.Count - 1];
                    if (last.blockType == need.blockType && last.fileOffset + last.blockLength == need.fileOffset)
                    {
                        last.blockLength += need.blockLength;
                        needs[needs.Count - 1] = last;
                        continue;
                    }
                }
                needs.Add(need);
            }
            return needs;
        }

        private static uint rotate(byte Value, int Count)
        {
            uint v = Value;
            Count %= 32;
            return v << Count | v >> (32 - Count);
        }
    }
}
