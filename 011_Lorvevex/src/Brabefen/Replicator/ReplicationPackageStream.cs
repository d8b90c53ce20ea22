/*
 * Presents the file streams of a BitBucket as one stream whose length is the sum of theirs.
 * loadFileStreams must run before positioning: it collects and rewinds the files once and selects
 * the first. The Position setter maps a combined offset to a file and an offset inside it, walking
 * forward through the files when BitBucket.IndividualStreams is set. Read and Write work on the
 * current file and then advance Position, which carries them across file boundaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;

namespace Brabefen.Replicator
{
    internal class ReplicationPackageStream : Stream
    {
        public ReplicationPackageStream(BitBucket BitBucket)
        {
            _bitBucket = BitBucket;
        }

        /// <summary>
        /// Runs only once; later calls find _streams already set and return. Each file is rewound
        /// and its length summed, so files of 100 and 50 bytes give a Length of 150. With no files,
        /// _currentStream stays INVALID_STREAM.
        /// </summary>
        internal void loadFileStreams()
        {
            if (_streams == null)
            {
                BitBucket.ObfuscateStreamFileName = true;
                BitBucket.loadFileStreams();

                _streams = new List<Stream>();
                foreach (KeyValuePair<string, FileStream> entry in BitBucket.FileStreams)
                {
                    Stream temp = entry.Value;
                    temp.Position = 0;
                    _streamLength += temp.Length;
                    _streams.Add(temp);
                }

                if (_streams.Count > 0)
                {
                    _currentStream = 0;
                }
            }
        }

        #region Overrides/implementations of Stream

        /// <summary>
        /// Combined offset at which the current file begins; Position minus this value is the
        /// offset inside that file.
        /// </summary>
        private long _currentStreamStartPos;

        private const int INVALID_STREAM = -1;
        /// <summary>
        /// Index into _streams, or INVALID_STREAM before loading, when there are no files, or after
        /// a position past the end was requested.
        /// </summary>
        private int _currentStream = INVALID_STREAM;
        private List<Stream> _streams;
        private BitBucket _bitBucket;
        private long _streamLength = 0;
        private long _position = 0;

        public BitBucket BitBucket
        {
            get { return _bitBucket; }
            set { _bitBucket = value; }
        }


        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        /// <summary>
        /// Set to false for now...
        /// </summary>
        public override bool CanWrite
        {
            get { return false; }
        }

        public override long Length
        {
            get { return _streamLength; }
        }

        public override long Position
        {
            get { return _position; }
            // With files of 100 and 50 bytes and IndividualStreams on, setting 120 skips file 0,
            // making the start 100, and seeks file 1 to offset 20. Setting 150 or more invalidates
            // the current file and throws, leaving _position unchanged.
            set
            {
                Stream currentStream = null;
                if (_currentStream != INVALID_STREAM)
                {
                    currentStream = _streams[_currentStream];
                }
                if (_position != value)
                {
                    if (BitBucket.IndividualStreams && value >= _streamLength)
                    {
                        //take care of case in which stream length has been exceeded
                        _currentStream = INVALID_STREAM;
                        _currentStreamStartPos = INVALID_STREAM;
                        throw new ArgumentException(ResourceText.GetString("POSITION_CANT_EXCEED_LENGTH"));
                    }

                    // Moving back before the current file, or leaving the invalid state, restarts
                    // the walk from the first file at offset 0.
                    if (value < _currentStreamStartPos || _currentStream == INVALID_STREAM)
                    {
                        _currentStream = 0;
                        _currentStreamStartPos = 0;
                        currentStream = _streams[_currentStream];
                    }

                    // Without IndividualStreams no walk happens, and the value is applied to the
                    // current file alone.
                    if (BitBucket.IndividualStreams)
                    {

                        //position to the right stream
                        while (_currentStreamStartPos + currentStream.Length <= value)
                        {
                            _currentStreamStartPos += currentStream.Length;
                            _currentStream++;

                            currentStream = _streams[_currentStream];
                            //also set this new stream to start
                            currentStream.Position = 0;
                        }

                    }

                    //position within the right stream
                    long newStreamPosition = value - _currentStreamStartPos;
                    if (currentStream.Position != newStreamPosition)
                    {
                        currentStream.Position = newStreamPosition;
                    }

                    _position = value;
                }
            }
        }

        public override void Flush()
        {
        }

        /// <summary>
        /// Loops until count bytes are read, the stream goes invalid, or Position reaches Length.
        /// At Position 90 over files of 100 and 50 bytes with a count of 30, file 0 yields 10
        /// bytes, Position 100 moves to file 1, and file 1 yields the remaining 20.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int bytesRead = 0;

            int tempBufferOffset = offset;
            do
            {
                if (_currentStream == INVALID_STREAM)
                {
                    break;
                }
                Stream currentStream = _streams[_currentStream];

                int temp = currentStream.Read(buffer, tempBufferOffset, count - bytesRead);
                bytesRead += temp;
                tempBufferOffset += temp;
                try
                {
                    // The setter throws when this step reaches the end. By then it has already
                    // marked the stream invalid, which ends the loop, and later reads return 0.
                    Position = Position + temp;
                }
                catch (ArgumentException) { }
            } while (bytesRead != count && _currentStream != INVALID_STREAM && Position < _streamLength);
            return bytesRead;
        }

        /// <summary>
        /// A Current origin is resolved against Position; other origins treat offset as absolute.
        /// The target is returned even if the setter refused it.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            if (origin == SeekOrigin.Current)
            {
                offset = Position + offset;
            }

            try
            {
                Position = offset;
            }
            catch (ArgumentException) { }
            return offset;
        }

        /// <summary>
        /// NOT IMPLEMENTED!!!
        /// </summary>
        public override void SetLength(long value)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Each write is capped at the bytes left in the current file, so a write across a boundary
        /// fills one file and continues in the next once Position advances. A file with no room
        /// left takes the whole remainder and grows.
        /// </summary>
        public override void Write(byte[] Buffer, int Offset, int Count)
        {
            int bytesWritten = 0;

            while (bytesWritten < Count)
            {
                //no checking for end of stream!!!!

                Stream currentStream = _streams[_currentStream];

                int writeCount = Count - bytesWritten;
                long remainingSpace = currentStream.Length - currentStream.Position;
                if (remainingSpace > 0)
                {
                    writeCount = (int)Math.Min(remainingSpace, writeCount);

                }
                currentStream.Write(Buffer, Offset + bytesWritten, writeCount);
                bytesWritten += writeCount;

                // Position is still the offset from before this write, so writing 20 bytes at 140
                // raises a Length of 150 to 160.
                _streamLength = Math.Max(_streamLength, Position + writeCount);

                try
                {
                    Position = Position + writeCount;
                }
                catch (ArgumentException) { }

                if (bytesWritten == Count || Position >= _streamLength) break;
            }
        }

        /// <summary>
        /// Only the list is released here; the file streams it held are not disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            _streams = null;
        }

        #endregion
    }
}
