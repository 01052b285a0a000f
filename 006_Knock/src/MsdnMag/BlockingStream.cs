/*
 * Written bytes are copied into chunks on a queue, and Read serves them from the chunk in hand, so
 * one Read never spans two chunks. All state is guarded by locking _chunks, which is also the
 * monitor that readers wait on and that writers and SetEndOfStream pulse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace MsdnMag
{
    /// <summary>
    /// An in-memory stream between a writing thread and a reading thread. Read blocks until data is
    /// written or SetEndOfStream is called, after which it returns 0 once the data is used up.
    /// </summary>
    public class BlockingStream : Stream
    {
        private readonly Queue<byte[]> _chunks = new Queue<byte[]>();
        /// <summary>
        /// The chunk being read and how far into it; null means the next Read must take a chunk
        /// from the queue.
        /// </summary>
        private byte[] _current;
        private int _currentOffset;
        private bool _endOfStream;

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { throw new NotSupportedException(); } }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (_chunks)
            {
                // This is a loop because after Monitor.Wait another reader may already have taken
                // the chunk. End of stream gives 0 only once the queue is empty, so data written
                // before SetEndOfStream is still read.
                while (_current == null)
                {
                    if (_chunks.Count > 0)
                    {
                        _current = _chunks.Dequeue();
                        _currentOffset = 0;
                    }
                    else if (_endOfStream)
                        return 0;
                    else
                        Monitor.Wait(_chunks);
                }

                // Example: a 10-byte chunk with count 4 gives reads of 4, 4 and 2, and the third
                // one clears _current.
                int read = Math.Min(count, _current.Length - _currentOffset);
                Buffer.BlockCopy(_current, _currentOffset, buffer, offset, read);
                _currentOffset += read;
                if (_currentOffset == _current.Length)
                    _current = null;
                return read;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // A zero-length chunk would make Read return 0, which a caller takes for end of
            // stream.
            if (count == 0)
                return;
            // The copy lets the caller reuse its buffer as soon as Write returns.
            var chunk = new byte[count];
            Buffer.BlockCopy(buffer, offset, chunk, 0, count);
            lock (_chunks)
            {
                _chunks.Enqueue(chunk);
                Monitor.PulseAll(_chunks);
            }
        }

        public void SetEndOfStream()
        {
            lock (_chunks)
            {
                _endOfStream = true;
                Monitor.PulseAll(_chunks);
            }
        }
    }
}
