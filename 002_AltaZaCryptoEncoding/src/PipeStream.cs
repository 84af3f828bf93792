using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;

namespace AltaZa.Crypto.Encoding
{
    /// <summary>
    /// Single-writer, single-reader pipe over a seekable stream: writes append at the write
    /// position, reads follow a separate read position, and an empty read blocks until more data
    /// arrives or the writer closes.
    /// </summary>
    public class PipeStream : Stream
    {
        private Stream _innerStream;

        private object _locker;

        private long _readPosition;

        private volatile bool _endOfStream;
        
        private volatile bool _readTerminated;

        private AutoResetEvent _dataWait;

        private AutoResetEvent _terminationWait;

        public PipeStream(Stream innerStream)
        {
            ValidateStream(innerStream);
            
            _innerStream = innerStream;
            _locker = new Object();
            _readPosition = 0;
            _endOfStream = false;
            _readTerminated = false;

            _dataWait = new AutoResetEvent(false); // false - unsignaled initial state
            _terminationWait = new AutoResetEvent(false); // false - unsignaled initial state
            
        }

        private void ValidateStream(Stream s)
        {
            if(s == null)
            {
                throw new ArgumentNullException("Stream must not be null!!!");
            }
            
            // Seeking is required because reads and writes share one stream with separate
            // positions.
            if(!s.CanSeek)
            {
                throw new ArgumentException("Non seekable stream not supported!!!");
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            lock(_locker)
            {
                ValidateNotDisposed();
                
                _innerStream.Write(buffer, offset, count);
                
                // Wakes a reader blocked in Read; with AutoResetEvent one signal releases one
                // wait.
                _dataWait.Set();
            }
        }
        
        private void ValidateNotDisposed()
        {
            if(_readTerminated)
            {
                throw new ObjectDisposedException("Stream is already disposed!!!");
            }
        }

        /// <summary>
        /// Returns 0 only after the writer ends the stream and all data is read; that read marks
        /// the pipe done and releases the closing thread, and every later read returns 0 too.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            
            while(true)
            {
                lock(_locker)
                {
                    if(_readTerminated)
                    {
                        return 0;
                    }

                    int readSize = SafeRead(buffer, offset, count);
                    
                    if(readSize != 0)
                    {
                        return readSize;    
                    }
                    
                    if(readSize == 0 && _endOfStream)
                    {
                        _readTerminated = true;
                        
                        _terminationWait.Set();

                        return 0;
                    }
                }
            
                // Waits outside the lock so the writer can get in and append.
                _dataWait.WaitOne();
            }
        
        }

        private int SafeRead(byte[] buffer, int offset, int count)
        {
            ValidateNotDisposed();
            
            return ReadStream(buffer, offset, count);
        }

        /// <summary>
        /// Must run under the lock: the inner stream position is moved temporarily and put back, so
        /// a write in between would land in the wrong place.
        /// </summary>
        private int ReadStream(byte[] buffer, int offset, int count)
        {
            // capture current write pointer so we do not modify it
            long originalWritePosition = _innerStream.Position;

            // set read position
            _innerStream.Seek(_readPosition, SeekOrigin.Begin);
            int readValue = _innerStream.Read(buffer, offset, count);

            // advance read pointer
            _readPosition += readValue;

            // reset write position
            _innerStream.Position = originalWritePosition;
            
            return readValue;
        }

        public override void SetLength(long value)
        {
            lock(_locker)
            {
                _innerStream.SetLength(value);
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            lock(_locker)
            {
                return _innerStream.Seek(offset, origin);
            }
        }

        public override void Flush()
        {
            lock(_locker)
            {
                _innerStream.Flush();
            }
        }
        
        public override long Position
        {
            get
            {
                lock(_locker)
                {
                    return _innerStream.Position;
                }
            }
            set
            {
                lock(_locker)
                {
                    _innerStream.Position = value;
                }
            }
        }
        
        public override long Length
        {
            get
            {
                lock(_locker)
                {
                    return _innerStream.Length;
                }
            }
        }
        
        public override bool CanWrite
        {
            get { return _innerStream.CanWrite; }
        }

        public override bool CanSeek
        {
            get { return _innerStream.CanSeek; }
        }

        public override bool CanRead
        {
            get { return _innerStream.CanRead; }
        }
        
        /// <summary>
        /// Blocks until the reader has reached end of stream, then closes the inner stream; with no
        /// reader draining it, this never returns.
        /// </summary>
        public override void Close()
        {
            WaitForReadCompletion();
            _innerStream.Close();
        }

        /// <summary>
        /// Only the writer side should call this; it sets end of stream, wakes the reader and waits
        /// for the read that returns 0.
        /// </summary>
        private void WaitForReadCompletion()
        {
            // if read was not finished tell Reader that all input was provided
            if(!_readTerminated)
            {
                Flush();
                
                _endOfStream = true;
                
                _dataWait.Set();       // Send signal to trigger the last read
                
                _terminationWait.WaitOne();
            } 
        }

        /// <summary>
        ///     This method of closing is required in this context especially when used with 
        ///     GZipStream. First question when we implement our own base-64 encoder (which also 
        ///     supports streaming) or using an 3rd-party implementation we require to know if 
        ///     calling Stream.Close() on base-64 Stream also terminates the wrapped (and used within 
        ///     PIPE) GZipStream.<br/><br/>
        ///     To our surprise, GZipStream.Close() terminates its wrapped stream (which is in our 
        ///     context PIPE).<br/><br/>
        ///     Explanation why we implemented this:<br/>
        ///     <code>Close()</code> is equivalent to <code>Dispose()</code> so we call 
        ///     <code>Dispose()</code> instead of <code>Close()</code>. Using Reflector tool to 
        ///     examine the behavior of <code>Dispose()</code> indicated that GZipStream.Dispose() 
        ///     does not call wrapped stream's <code>Close()</code> or <code>Dispose()</code> hence 
        ///     the name of this method <code>CloseOuterButNotInnerStream()</code> so we can get 
        ///     access to PIPE's property <code>InnerStream</code>.<br/>
        ///     <i>In hindsight we should have called it 
        ///     <code>DisposeOuterButNotInnerStream()</code> but that does not read properly</i><br/>
        /// 
        ///     <br/>
        ///     Sample of using this method in this context:<br/>
        ///     PIPE (wraps around encrypted data) &rarr; GZipStream &rarr; Base-64 Encoder<br/>
        ///     -> ostream
        /// 
        ///     <br/><br/><i>* text here is pseudo code that uses methods with the same name as 
        ///     "streams" but in fact call methods on "streams"</i>
        ///     
        ///     <br/>
        ///     We want to close the base-64 encoder stream but not the PIPE stream since we want to 
        ///     access it later via InnerStream attribute
        ///     
        ///     <br/>
        ///     PIPE.CloseOuterButNotInnerStream() &rarr; GZipStream.Close() 
        /// 
        ///     &rarr; base-64Stream.Close() &rarr; ostream.Close()
        /// 
        ///     <br/><br/><br/>
        ///     <b>Limitation</b>: not as indicated by the method name, this method does 
        ///     <u>invokes a GZipStream close back to the underlying Base64Stream</u> but 
        ///     holds back <u>Base64Stream from wrapping the stream and Base64Stream closing</u>!
        /// </summary>
        public virtual void CloseOuterButNotInnerStream()
        {
            WaitForReadCompletion();
        }
        
        /// <summary>
        /// Getting this property also ends the pipe and waits for reading to finish, so it blocks
        /// until the reader is done.
        /// </summary>
        public Stream InnerStream
        {
            get
            {
                WaitForReadCompletion();
                
                return _innerStream;
            }
        }
    }
}
