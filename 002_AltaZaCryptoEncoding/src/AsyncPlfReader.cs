using System;
using System.Threading;

namespace AltaZa.Crypto.Encoding
{
	/// <summary>
	/// This class provides asynchronous method to read raw data from an <c>Plf</c>
	/// object to the caller application.
	/// The Plf object is assumed to be ready for read-all mode, i.e. 
	/// the Plf object is either opened for read from a file, or 
	/// a packet object.
	/// </summary>
	public sealed class AsyncPlfReader : Plf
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
		Plf _dataSource;
		/// <summary>
		/// Result of the async operation.
		/// This variable will be set when the async operation is started, i.e. <code>BeginWriteAll</code>
		/// or <code>BeginReadAll</code>.
		/// </summary>
		ThreadSignal _result;
		/// <summary>
		/// This variable is assigned when <code>BeginReadAll</code> is invoked.
		/// </summary>
		IAsyncRead _callerInterface;

		/// <summary>
		/// Wraps another Plf and forwards header, parameter and count queries to it; only
		/// BeginReadAll is handled here, every other read or write entry point throws
		/// NotSupportedException.
		/// </summary>
		internal AsyncPlfReader(Plf dataSource)
		{
			_dataSource = dataSource;
			_operationCancelled = false;
			_asyncThreadOperating = false;
		}

		internal override void Initialise()
		{
			_dataSource.Initialise();
		}

		/// <summary>
		/// Get the fixed header of the file format that is currently in use.
		/// </summary>
		public override PlfFixedHeader FixedHeader
		{
			get { return _dataSource.FixedHeader; }
		}

		/// <summary>
		/// Get all supported parameters that are defined in the current file format.
		/// </summary>
		public override PlfParam[] SupportedParams
		{
			get { return _dataSource.SupportedParams; }
		}

		/// <summary>
		/// This method starts reading all the data from an <c>Plf</c> object via asynchronous callback, once the method 
		/// is invoked, the method will returns immediately. The actual reading is carried out 
		/// after the method is invoked.  Caller is notified when all data has been 
		/// read, via the <code>OperationTerminated</code> method.  The actual <c>PlfData</c> will be 
		/// passed to the caller application through the callback <code>PassDataToCaller</code>.
		/// Caller may call the method <code>Stop</code> prior to the reader terminates.
		/// </summary>
		/// <param name="callerInterface">Caller's implementation of this very callback interface.</param>
		/// <returns>Object that can be used by the main thread to monitor the async operation.</returns>
		public override IThreadSignal BeginReadAll(IAsyncRead callerInterface)
		{
			// Once a run has ended by cancellation this instance refuses any further BeginReadAll.
			ValidateNoCancellation();
			ValidateAsyncReadNotInOperation();
			ValidateCallerInterface(callerInterface);

			_callerInterface = callerInterface;
			ThreadSignal result = new ThreadSignal();
			_result = result;
			// The flag is set before the thread starts, so an overlapping BeginReadAll is
			// rejected.
			_asyncThreadOperating = true;

			Thread async = new Thread(AsyncReadThread);
			async.Start();

			return result;
		}

		void ValidateNoCancellation()
		{
			if (_operationCancelled)
				throw new InvalidOperationException("Asynchronous operation cancelled!!!");
		}

		void ValidateAsyncReadNotInOperation()
		{
			if (_asyncThreadOperating)
				throw new InvalidOperationException("Asynchronous read mode in operation!!!");
		}

		void ValidateCallerInterface(IAsyncRead callerInterface)
		{
			if (callerInterface == null)
				throw new ArgumentNullException("CallerInterface must not be null!!!");
		}

		void AsyncReadThread()
		{
			try
			{
				MainOperation();
			}
			catch (OperationCanceledException e)
			{
				// Only an OperationCanceledException marks the reader as cancelled; other failures
				// are recorded but allow a later retry.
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

				// The flag is cleared before Done, so a woken caller can start again immediately.
				_asyncThreadOperating = false;
				_result.Done();
			}
        }

		void MainOperation()
		{
			// Parameters are read in the order the source's SupportedParams returns them, and the
			// caller receives data in that same order.
			foreach (PlfParam type in _dataSource.SupportedParams)
			{
				if (IsHeader(type))
				{
					ReadAll(type, ReadOneHeader);
				}
				else
				{
					ReadAll(type, ReadOneContent);
				}
			}
		}

		internal override bool IsHeader(PlfParam type)
		{
			return _dataSource.IsHeader(type);
		}

		delegate void ReadOne(PlfParam type, int index);

		void ReadAll(PlfParam type, ReadOne readOne)
		{
			// A count of zero skips the type entirely, so optional items that are absent produce
			// no callback.
			int count = OccurenceCount(type);

			for (int i = 0; i < count; i++)
			{
				readOne(type, i);
			}
		}

		internal override int OccurenceCount(PlfParam type)
		{
			return _dataSource.OccurenceCount(type);
		}

		void ReadOneHeader(PlfParam type, int index)
		{
			PlfData readData = PlfData.GetReadCompleteDataWithIndex(type, index);
			PlfData resultData = _dataSource.Read(readData);

			// Data is handed over before the cancellation check, so the item just read is always
			// delivered even when the run is being cancelled.
			_callerInterface.PassDataToCaller(resultData);
			_result.ThrowIfCancellationRequested();
		}

		/// <summary>
		/// Reads one content item in consecutive chunks; each chunk starts where the previous one
		/// ended. For example, with ByteCount 2048 and 5000 bytes, the reads start at offsets 0,
		/// 2048 and 4096.
		/// </summary>
		void ReadOneContent(PlfParam type, int index)
		{
			bool isLastBlock;

			int totalBytesRead = 0;

			do
			{
				// ByteCount is read again for every chunk, so the caller may change the chunk size
				// between callbacks.
				int bufferSize = _callerInterface.ByteCount;

				ValidateByteCount(bufferSize);

				PlfData readData = PlfData.GetReadPartialDataWithIndex(type,
					totalBytesRead, bufferSize, index);

				// The returned value is ignored; the source fills readData in place, and its Count
				// and IsLastBlock drive the loop.
				_dataSource.Read(readData);

				totalBytesRead += readData.Count;

				isLastBlock = readData.IsLastBlock;

				_callerInterface.PassDataToCaller(readData);
				_result.ThrowIfCancellationRequested();
			}
			while (!isLastBlock);
		}

		void ValidateByteCount(int byteCount)
		{
			// Zero or a negative size would never advance the offset, so it is rejected before any
			// read.
			if (byteCount < 1)
				// buffer size must be > 0
				throw new InvalidOperationException("The value of ByteCount must be greater than 0!!!");
		}

		public override int Finalise()
		{
			throw new NotSupportedException("Finalise method not supported!!!");
		}

		public override IThreadSignal BeginRead(PlfData data)
		{
			throw new NotSupportedException("Asynchronous read method not supported!!!");
		}

		public override IThreadSignal BeginWrite(PlfData data)
		{
			throw new NotSupportedException("Asynchronous write method not supported!!!");
		}

		public override IThreadSignal BeginWriteAll(IAsyncWrite callerInterface)
		{
			throw new NotSupportedException("Asynchronous write method not supported!!!");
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
