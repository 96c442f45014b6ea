using System;
using System.Threading;

namespace PRIVIVAN.DNL2.Core.Data
{
    /// <summary>
    /// Byte queue over 1024-byte buffers used as a ring, three at first: Write appends at the write
    /// cursor and Read blocks until it has taken the requested count.
    /// </summary>
    public class BufferedData
    {
        private const int INBUFFER_COUNT = 3;
        private const int INBUFFER_SIZE = 1024;

        /// <summary>
        /// The ring starts at 3 * 1024 = 3072 bytes; a write that would reach unread bytes first
        /// doubles it, so the writer never lands on unread bytes.
        /// </summary>
        private byte[][] _inBuffers;

        private int _inBuffersIndex;
        private int _inBufferOffset;
        private int _inBufferSize;

        private int _inBuffersIndexR;
        private int _inBuffersOffsetR;
        /// <summary>
        /// Counts how many times the write cursor has wrapped past buffer 0 beyond the read cursor:
        /// Write adds one on wrap and Read takes one off on wrap.
        /// </summary>
        private int _bufferWrap = 0;

        private AutoResetEvent _readEvent;
        private Object _lock;

        public BufferedData()
        {
            _inBuffers = new byte[INBUFFER_COUNT][];
            for (int index = 0; index < INBUFFER_COUNT; index++)
                _inBuffers[index] = new byte[INBUFFER_SIZE];

            _inBuffersIndex = 0;
            _inBufferOffset = 0;
            _inBufferSize = INBUFFER_SIZE;

            _inBuffersIndexR = 0;
            _inBuffersOffsetR = 0;
            _readEvent = new AutoResetEvent(false);

            _lock = new Object();
        }

        public int BytesAvailable
        {
            get { lock (_lock) return GetNumBytesAvailable(); }
        }

        /// <summary>
        /// Unread byte count. Example: write cursor at buffer 1 offset 100 and read cursor at
        /// buffer 0 offset 900 give 1 * 1024 - 900 + 100 = 224.
        /// </summary>
        private int GetNumBytesAvailable()
        {
            int numBuffers;

            int available = 0;
            // After a wrap the write index is numerically behind the read index, so the buffers
            // from the read index to the end are added to it.
            if(_bufferWrap == 1)
                numBuffers = _inBuffers.Length - _inBuffersIndexR + _inBuffersIndex;
            else
                numBuffers = _inBuffersIndex - _inBuffersIndexR;
               
            if (numBuffers>0)
                available = (numBuffers) * INBUFFER_SIZE - _inBuffersOffsetR + _inBufferOffset;
            else
                available = _inBufferOffset - _inBuffersOffsetR;
  
            return available;
        }
       
        /// <summary>
        /// Blocks until exactly numBytes have been copied out; a call with numBytes of zero returns
        /// an empty array without waiting.
        /// </summary>
        public byte[] Read(int numBytes)
        {
            int bytesAvailable = numBytes;
            int offset = 0;
            byte[] data = new byte[numBytes];

            do
            {
                // Cursors are compared outside the lock, so this only says whether any data looks
                // present; the copy itself is done under the lock.
                if ((_inBuffersIndex != _inBuffersIndexR) || (_inBufferOffset != _inBuffersOffsetR))
                {
                    lock (_lock)
                    {
                        offset = numBytes - bytesAvailable;
                        //If true - what can be read now is within buffer bounds 
                        if ((_inBuffers[_inBuffersIndexR].Length - _inBuffersOffsetR) >= Math.Min(bytesAvailable, GetNumBytesAvailable()))
                        {
                            // Copies only what has arrived, so a partial chunk leaves the loop
                            // running until Write signals more.
                            int bytes = (GetNumBytesAvailable() > bytesAvailable) ? bytesAvailable : GetNumBytesAvailable();
                            Array.Copy(_inBuffers[_inBuffersIndexR], _inBuffersOffsetR, data, offset, bytes);
                            _inBuffersOffsetR += bytes;
                            bytesAvailable -= bytes;

                            //Is our ReadOffset at the end?
                            if (_inBuffersOffsetR >= _inBuffers[_inBuffersIndexR].Length)
                            {
                                _inBuffersOffsetR = 0;
                                // Moves to the next buffer, going back to 0 after the last, and
                                // that wrap cancels one wrap of the writer.
                                _inBuffersIndexR = (_inBuffersIndexR + 1) < _inBuffers.Length ? ++_inBuffersIndexR : 0;
                                if (_inBuffersIndexR == 0)
                                    _bufferWrap--;
                            }
                        }
                        //If false - Read span spans different buffers 
                        else
                        {
                            //How many bytes are in first buffer
                            int firstBuffAvail = _inBufferSize - _inBuffersOffsetR;
                            // The writer has filled the current buffer, so its rest is drained.
                            Array.Copy(_inBuffers[_inBuffersIndexR], _inBuffersOffsetR, data, offset, firstBuffAvail);
                            _inBuffersOffsetR = 0;
                            _inBuffersIndexR = (_inBuffersIndexR + 1) < _inBuffers.Length ? ++_inBuffersIndexR : 0;
                            if (_inBuffersIndexR == 0)
                                _bufferWrap--;

                            //How many bytes are left after we drain our first buffer
                            bytesAvailable -= firstBuffAvail;
                            int secondOffset = offset + firstBuffAvail;
                            //How many bytes do we have in our second buffer; at most all of it,
                            // and the loop takes what lies beyond it
                            firstBuffAvail = Math.Min(_inBufferSize, (GetNumBytesAvailable() > bytesAvailable) ? bytesAvailable : GetNumBytesAvailable());
                            Array.Copy(_inBuffers[_inBuffersIndexR], _inBuffersOffsetR, data, secondOffset, firstBuffAvail);
                            _inBuffersOffsetR += firstBuffAvail;
                            bytesAvailable -= firstBuffAvail;

                            //Is our ReadOffset at the end?
                            if (_inBuffersOffsetR >= _inBuffers[_inBuffersIndexR].Length)
                            {
                                _inBuffersOffsetR = 0;
                                _inBuffersIndexR = (_inBuffersIndexR + 1) < _inBuffers.Length ? ++_inBuffersIndexR : 0;
                                if (_inBuffersIndexR == 0)
                                    _bufferWrap--;
                            }
                        }
                    }
                }
                else
                    _readEvent.WaitOne();
            } while (bytesAvailable != 0);

            return data;
        }

        /// <summary>
        /// Appends data at the write cursor and wakes a blocked reader. A chunk may cross at most
        /// one buffer boundary, so one call must not exceed 1024 bytes.
        /// </summary>
        public void Write(byte[] data)
        {
            lock (_lock)
            {
                // A chunk that would fill the ring or run onto unread bytes first doubles it, with
                // the unread bytes moved to its start. A full ring would read as empty.
                int unread = GetNumBytesAvailable();
                if (unread + data.Length >= _inBuffers.Length * INBUFFER_SIZE)
                {
                    byte[] pending = Read(unread);
                    _inBuffers = new byte[_inBuffers.Length * 2][];
                    for (int index = 0; index < _inBuffers.Length; index++)
                        _inBuffers[index] = new byte[INBUFFER_SIZE];
                    for (int index = 0; index < pending.Length; index++)
                        _inBuffers[index / INBUFFER_SIZE][index % INBUFFER_SIZE] = pending[index];
                    _inBuffersIndex = pending.Length / INBUFFER_SIZE;
                    _inBufferOffset = pending.Length % INBUFFER_SIZE;
                    _inBuffersIndexR = _inBuffersOffsetR = _bufferWrap = 0;
                }
                // Example: offset 1000 with 50 bytes gives 24, so the chunk is split, 24 bytes in this
                // buffer and 26 in the next. A chunk that exactly fills the buffer also takes the
                // split branch.
                int testBuffAvail = _inBufferOffset + data.Length < _inBufferSize ? data.Length : _inBufferSize - _inBufferOffset;
                if (testBuffAvail == data.Length)
                {
                    Array.Copy(data, 0, _inBuffers[_inBuffersIndex], _inBufferOffset, data.Length);
                    _inBufferOffset += data.Length;

                    //Is our Offset at the end?
                    if (_inBufferOffset >= _inBuffers[_inBuffersIndex].Length)
                    {
                        _inBufferOffset = 0;
                        _inBuffersIndex = (_inBuffersIndex + 1) < _inBuffers.Length ? ++_inBuffersIndex : 0;
                        if (_inBuffersIndex == 0)
                            _bufferWrap++;
                    }
                }
                else
                {
                    int firstBuffAvail = _inBufferSize - _inBufferOffset;
                    Array.Copy(data, 0, _inBuffers[_inBuffersIndex], _inBufferOffset, firstBuffAvail);
                    _inBufferOffset = 0;
                    _inBuffersIndex = (_inBuffersIndex + 1) < _inBuffers.Length ? ++_inBuffersIndex : 0;
                    if (_inBuffersIndex == 0)
                        _bufferWrap++;

                    Array.Copy(data, firstBuffAvail, _inBuffers[_inBuffersIndex], _inBufferOffset, data.Length - firstBuffAvail);
                    _inBufferOffset += data.Length - firstBuffAvail;
                }
                // Signalled under the lock so the reader sees the new cursors once it wakes.
                _readEvent.Set();
            }
        }
    }
}
