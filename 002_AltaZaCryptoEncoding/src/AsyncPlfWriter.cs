using System;
using System.Threading;

namespace AltaZa.Crypto.Encoding
{
	/// <summary>
	/// This class has both synchronous and asynchronous method for writing the <c>PlfData</c> to
	/// an <c>Plf</c> object.
	/// </summary>
	public sealed class AsyncPlfWriter : Plf
	{
		/// <summary>
		/// True if the async operation is cancelled abnormally.
		/// </summary>
		volatile bool _operationCancelled;
		/// <summary>
		/// True if there is still an async write or read operation in progress.
		/// </summary>
		volatile bool _asyncThreadOperating;
		/// <summary>
		/// This variable will be initialized in the constructor.
		/// </summary>
		Plf _dataSink;
		/// <summary>
		/// Result of the async operation.
		/// This variable will be set when the async operation is started, i.e. <code>BeginWriteAll</code>
		/// or <code>BeginReadAll</code>.
		/// </summary>
		ThreadSignal _result;
		/// <summary>
		/// This variable is assigned when <code>BeginWriteAll</code> is invoked.
		/// </summary>
		IAsyncWrite _callerInterface;

		/// <summary>
		/// Wraps another Plf and forwards header, parameter and finalise calls to it; only the
		/// callback-driven BeginWriteAll is handled here, every other read or write entry point
		/// throws NotSupportedException.
		/// </summary>
		internal AsyncPlfWriter(Plf dataSink)
		{
			_dataSink = dataSink;
			_operationCancelled = false;
			_asyncThreadOperating = false;
		}

		internal override void Initialise()
		{
			_dataSink.Initialise();
		}

		/// <summary>
		/// Get the fixed header of the file format that is currently in use.
		/// </summary>
		public override PlfFixedHeader FixedHeader 
		{ 
			get { return _dataSink.FixedHeader; } 
		}

		/// <summary>
		/// Get all supported parameters that are defined in the current file format.
		/// </summary>
		public override PlfParam[] SupportedParams
		{ 
			get { return _dataSink.SupportedParams; }
		}

		/// <summary>
		/// Indicate all data are written, and prepares all internal states for file writing.
		/// This is an important function to call after all the required data are written.
		/// Not calling this function cause the written data to be invalid, if this is the 
		/// underlying object to write the data to a file via <c>PlfFactory</c> object.
		/// </summary>
		/// <returns>Total bytes written.</returns>
		public override int Finalise()
		{
			return _dataSink.Finalise();
		}

		/// <summary>
		/// This method starts reading all the data from the application via asynchronous callback, once the method 
		/// is invoked, the method will returns immediately. The actual reading is carried out 
		/// after the method <code>GetDataFromCaller</code> is being called by the Plf.  
		/// Caller is notified of data availability via the callback function <code>GetDataFromCaller</code>.
		/// Caller return a <c>PlfData</c> object, to indicate no more data, return null in the
		/// <code>GetDataFromCaller</code> method.
		/// </summary>
		/// <param name="callerInterface">Caller's implementation of this very callback interface.</param>
		/// <returns>Object that can be used by the main thread to monitor the async operation.</returns>
		public override IThreadSignal BeginWriteAll(IAsyncWrite callerInterface)
		{
			// Once a run has ended by cancellation this instance refuses any further
			// BeginWriteAll, so a cancelled writer cannot be reused.
			ValidateNoCancellation();
			ValidateAsyncWriteNotInOperation();
			ValidateCallerInterface(callerInterface);

			_callerInterface = callerInterface;
			ThreadSignal result = new ThreadSignal();
			_result = result;
			// The flag is set before the thread starts, so a second BeginWriteAll made straight
			// after this one is rejected rather than racing the first.
			_asyncThreadOperating = true;

			Thread async = new Thread(AsyncWriteThread);
			async.Start();

			return result;
		}

		void ValidateNoCancellation()
		{
			if (_operationCancelled)
				throw new InvalidOperationException("Asynchronous operation cancelled!!!");
		}

		void ValidateAsyncWriteNotInOperation()
		{
			if (_asyncThreadOperating)
				throw new InvalidOperationException("Asynchronous write mode in operation!!!");
		}

		void ValidateCallerInterface(IAsyncWrite callerInterface)
		{
			if (callerInterface == null)
				throw new ArgumentNullException("CallerInterface must not be null!!!");
		}

		void AsyncWriteThread()
		{
			try
			{
				MainOperation();
			}
			catch (OperationCanceledException e)
			{
				// Only an OperationCanceledException marks the writer as cancelled; any other
				// failure is recorded on the signal but still allows a new BeginWriteAll later.
				_operationCancelled = true;
				_result.AddException(e);
			}
			catch (Exception e)
			{
				_result.AddException(e);
			}
			finally
			{
				try
				{
					// normal cancellation
					_callerInterface.OperationTerminated();
				}
				catch (Exception e)
				{
					_result.AddException(e);
				}

				// The in-progress flag is cleared before Done, so a caller woken by the signal can
				// start a new operation at once.
				_asyncThreadOperating = false;
				_result.Done();
			}
		}

		void MainOperation()
		{
			while (true)
			{
				// A null result ends the run normally; the loop has no other exit apart from an
				// exception.
				PlfData theData = _callerInterface.GetDataFromCaller();

				if (theData == null)
					// no more data is available
					return;

				// Cancellation is checked after each item is fetched and before it is written, so
				// an item fetched just as cancellation is requested is dropped, not written.
				_result.ThrowIfCancellationRequested();

				// Each item goes through the wrapped sink's Write, so its ordering and size checks
				// apply unchanged and their exceptions end the run.
				_dataSink.Write(theData);
			}
		}

		internal override bool IsHeader(PlfParam type)
		{
			throw new NotSupportedException("IsHeader method not supported!!!");
		}

		internal override int OccurenceCount(PlfParam type)
		{
			throw new NotSupportedException("OccurenceCount method not supported!!!");
		}

		public override IThreadSignal BeginRead(PlfData data)
		{
			throw new NotSupportedException("Asynchronous read method not supported!!!");
		}

		public override IThreadSignal BeginWrite(PlfData data)
		{
			throw new NotSupportedException("Asynchronous write method not supported!!!");
		}

		public override IThreadSignal BeginReadAll(IAsyncRead callerInterface)
		{
			throw new NotSupportedException("Asynchronous read method not supported!!!");
		}

		public override PlfData Read(PlfData data)
		{
			throw new NotSupportedException("Synchronous read method not supported!!!");
		}

		public override void Write(PlfData data)
		{
			throw new NotSupportedException("Synchronous write method not supported!!!");
		}
	}
}
