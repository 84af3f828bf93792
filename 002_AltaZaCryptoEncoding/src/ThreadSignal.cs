using System;
using System.Collections.Generic;
using System.Threading;

namespace AltaZa.Crypto.Encoding
{
    /// <summary>
    /// Represents a signal for the other thread to know.
    /// Signal such as operation completed, exceptions and wait handle are all in this class.
    /// </summary>
    public sealed class ThreadSignal : IThreadSignal
    {
        // This class outlives the worker thread of the reader, so that the thread can signal back to a waiting main thread it has completed operation
        object _locker; // To just protect reference copy.
        /// <summary>
        /// Filled only by the worker thread, and read through ToArray only in Done on that same
        /// thread, so it is not locked.
        /// </summary>
        List<Exception> _exceptionList;
        Exception[] _exception;

        ManualResetEvent _waitHandle;

        volatile bool _successful;
        volatile bool _operationCompleted;

        volatile bool _abort;

        internal ThreadSignal()
        {
            _exceptionList = new List<Exception>();
            _locker = new Object();
            // A manual reset event stays set on completion, so every waiter, and every later wait,
            // gets through.
            _waitHandle = new ManualResetEvent(false); // False for block when Wait on it.
            _successful = false;
            _operationCompleted = false;
            _abort = false;
        }

        public void Abort()
        { 
            // Only a request; it takes effect when the worker next calls
            // ThrowIfCancellationRequested, between blocks.
            _abort = true;
        }

        public Exception[] Exception
        {
            get 
            {
                Exception[] exceptionToReturn;
                lock (_locker)
                {
                    // Null when the operation succeeded or has not completed yet.
                    exceptionToReturn = _exception;
                }
                return exceptionToReturn;
            }
        }

        public WaitHandle AsyncWaitHandle
        {
            get { return _waitHandle; }
        }

        public bool TerminateSuccessfully
        {
            get { return _successful; }
        }

        public bool IsCompleted
        {
            get { return _operationCompleted; }
        }

        internal void AddException(Exception e)
        {
            _exceptionList.Add(e);
        }

        /// <summary>
        /// To be called by the thread with exceptions when the asynchronous operation is done.
        /// </summary>
        internal void Done()
        {
            // Success means no exception was added, including none while closing the pipe.
            if (_exceptionList.Count == 0)
            {
                Successful();
                return;
            }
            Failed(_exceptionList.ToArray());
        }

        void Successful()
        {
            _successful = true;
            // Flags are set before the event is signalled so that a woken waiter sees the final
            // state.
            _operationCompleted = true;
            _waitHandle.Set();
        }

        void Failed(Exception[] e)
        {
            lock (_locker)
            {
                // The array reference is published under the lock so that readers on other threads
                // see it whole.
                _exception = e;
            }
            _successful = false;
            _operationCompleted = true;
            _waitHandle.Set();
        }

        /// <summary>
        /// To be called by the thread in question so as to know if main user wants to huddle the asynchronous operation.
        /// Always call this in a timely fashion to be able to gracefully end asynchronous operation.
        /// </summary>
        internal void ThrowIfCancellationRequested()
        {
            if (_abort)
                throw new OperationCanceledException("Operation canceled by another thread!!!");
        }
    }
}
