using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;

namespace AltaZa.Crypto.Encoding
{
	/// <summary>
	/// This class provides methods to write data in file format version 1.0.
	/// </summary>
	public sealed class PlfWriterVer1pt0 : PlfVer1pt0
	{
		/// <summary>
		/// Object to receive the output data.
		/// This variable will be initialized once in the constructor.
		/// </summary>
		EndianBinaryWriter _dataSink;

		/// <summary>
		/// Class to hold fixed header information.
		/// </summary>
		PlfFixedHeader _fixedHeader;

		/// <summary>
		/// True if the async operation is cancelled abnormally.
		/// </summary>
		volatile bool _operationCancelled;

		/// <summary>
		/// True if there is still an async write or read operation in progress.
		/// </summary>
		volatile bool _asyncThreadOperating;

		/// <summary>
		/// Maximum bytes to be read from each async reading operation.
		/// </summary>
		internal int _asyncReadCount = 2048;

		/// <summary>
		/// Header and content bookkeeping starts empty; Initialise must run before any Write so
		/// that the dictionary entries exist.
		/// </summary>
		internal PlfWriterVer1pt0(Stream dataSink, PlfFixedHeader fixedHeader)
		{
			_dataSink = new EndianBinaryWriter(dataSink);
			_fixedHeader = fixedHeader;
			_paramInfo = new Dictionary<PlfVer1pt0.InternalFileParamType, PlfVer1pt0.FileParamInfo>();
			_operationCancelled = false;
			_asyncThreadOperating = false;
		}

		internal override void Initialise()
		{
			// Order matters: the header entries must exist before known values are assigned to
			// them, and the content chain refers to header entries as its length counters.
			PumpHeaderIntoDictionary();
			InitialiseKnownHeaders();
			PumpContentIntoDictionary();
		}

		void InitialiseKnownHeaders()
		{
			// These fixed headers are derived from FixedHeader and are never accepted from the
			// caller.
			_paramInfo[InternalFileParamType.MagicNumber].Value = ComputeUnorthodoxMagicNumber();
			_paramInfo[InternalFileParamType.Version].Value = ComputeUnorthodoxVersion();
			_paramInfo[InternalFileParamType.Reserved].Value = 0;
		}

		/// <summary>
		/// Magic number is a fixed header stored as 16-bit,
		/// however it is written in big endian mode, thus the
		/// MSB is the first character of the magic number's
		/// ASCII string.
		/// Note that the actual representation as written in 
		/// this implementation is 32-bit.
		/// </summary>
		/// <returns>Int32 equivalent of the unorthodox 32-bit code.</returns>
		int ComputeUnorthodoxMagicNumber()
		{
			// get ascii string
			string magicNumberString = Enum.GetName(typeof(PlfMagicNumber), FixedHeader.MagicNumber);

			// Only the first two bytes of the name can fit the 16-bit value, so the enum name is
			// expected to be two ASCII characters.
			byte[] theMagic = new ASCIIEncoding().GetBytes(magicNumberString);

			return Bytes2BigEndianInt16(theMagic);
		}

		/// <summary>
		/// Version field is a fixed header stored as 16-bit,
		/// however it is written in big endian mode, thus the
		/// MSB is the major version, LSB is the minor version.
		/// Note that the actual representation as written in 
		/// this implementation is 32-bit.
		/// </summary>
		/// <returns>Int32 equivalent of the unorthodox 32-bit code.</returns>
		int ComputeUnorthodoxVersion()
		{
			// Each part is cast to a byte, so a major or minor version above 255 is truncated. For
			// example, version 1.0 gives bytes 0x01 0x00, which is 0x0100.
			byte[] theVersion = new byte[] { (byte)FixedHeader.Version.Major, 
					(byte)FixedHeader.Version.Minor };
			return Bytes2BigEndianInt16(theVersion);
		}

		void PumpContentIntoDictionary()
		{
			// Each content entry names its length header and the next content in the chain. All
			// start NotReady; the first one is made Ready only after every header is written.
			_paramInfo.Add(InternalFileParamType.ContentEncAlgoId,
					new FileParamInfo(InfoType.Content, 0, Status.NotReady,
					InternalFileParamType.ContentEncAlgoIdLen,
					InternalFileParamType.EncAlgoParam));

			_paramInfo.Add(InternalFileParamType.EncAlgoParam,
					new FileParamInfo(InfoType.Content, 0, Status.NotReady,
					InternalFileParamType.EncAlgoParamLen,
					InternalFileParamType.EncContentData));

			_paramInfo.Add(InternalFileParamType.EncContentData,
					new FileParamInfo(InfoType.Content, 0, Status.NotReady,
					InternalFileParamType.EncContentDataLen,
					InternalFileParamType.HashAlgoId));

			_paramInfo.Add(InternalFileParamType.HashAlgoId,
					new FileParamInfo(InfoType.Content, 0, Status.NotReady,
					InternalFileParamType.HashAlgoIdLen,
					InternalFileParamType.EncContentDataHash));

			_paramInfo.Add(InternalFileParamType.EncContentDataHash,
					new FileParamInfo(InfoType.Content, 0, Status.NotReady,
					InternalFileParamType.EncContentDataHashLen,
					InternalFileParamType.CEKEncAlgoId));

			_paramInfo.Add(InternalFileParamType.CEKEncAlgoId,
					new FileParamInfo(InfoType.Content, 0, Status.NotReady,
					InternalFileParamType.CEKEncAlgoIdLen,
					InternalFileParamType.CEKEncAlgoParam));

			_paramInfo.Add(InternalFileParamType.CEKEncAlgoParam,
					new FileParamInfo(InfoType.Content, 0, Status.NotReady,
					InternalFileParamType.CEKEncAlgoParamLen,
					InternalFileParamType.EncCEK));

			_paramInfo.Add(InternalFileParamType.EncCEK,
					new FileParamInfo(InfoType.Content, 0, Status.NotReady,
					InternalFileParamType.EncCEKLen,
					InternalFileParamType.SGNAlgoId));

			_paramInfo.Add(InternalFileParamType.SGNAlgoId,
					new FileParamInfo(InfoType.Content, 0, Status.NotReady,
					InternalFileParamType.SGNAlgoIdLen,
					InternalFileParamType.SGNData));

			_paramInfo.Add(InternalFileParamType.SGNData,
					new FileParamInfo(InfoType.Content, 0, Status.NotReady,
					InternalFileParamType.SGNDataLen,
					InternalFileParamType.SignerCert));

			// SignerCert ends the chain; ConfigureLastValidContent shortens the chain when signing
			// items are absent.
			_paramInfo.Add(InternalFileParamType.SignerCert,
					new FileParamInfo(InfoType.Content, 0, Status.NotReady, 
					InternalFileParamType.SignerCertDataLen, 
					InternalFileParamType.NotUsed));
		}

		/// <summary>
		/// Write a <c>PlfData</c> object to the data sink.
		/// The method is called in standard sequential order
		/// that is specific to the file format you're currently using.
		/// All content must be provided in the argument.
		/// </summary>
		/// <param name="data">Content to write.</param>
		public override void Write(PlfData data)
		{
			ValidateNoCancellation(_operationCancelled);
			ValidateAsyncWriteNotInOperation();

			ValidateIndexValid(data.Index);
			ValidateFileParamTypeValid(data.ParamType);

			// Data is validated against the public parameter type and then mapped to the internal
			// enum by its numeric value.
			InternalFileParamType theType = ParseEnum<InternalFileParamType>((int)data.ParamType);

			if (IsHeader(theType))
			{
				// Headers may come in any state where they are Ready; each header unlocks the next
				// one in turn, from the EncCEKCount entry through to SignerCertCount.
				ValidateNotPreviouslyWritten(theType);
				ValidateWritingSequence(theType);

				HandleHeader(theType, data.HeaderValue);

				// Once the last count is fixed, content offsets and the chain can be computed,
				// because they depend on the counts.
				if (AllHeaderWritten())
					GetReadyForWritingContent();
			}
			else
			{
				ValidateAllHeadersWritten();
				ValidateAvailability(theType);
				ValidateNotPreviouslyWritten(theType);
				ValidateWritingSequence(theType);
				// The null check must come before the length checks that follow, because they read
				// ContentValue.Length.
				ValidateBufferValid(data.ContentValue);
				ValidateBufferedContentLengthDoesNotExceedMax(theType,
					data.ContentValue.Length);
				ValidateBufferedFileSizeDoesNotExceedMax(data.ContentValue.Length);
				// Offset must equal the bytes already written for this item, so partial writes
				// must be contiguous and in order.
				ValidateOffsetRelativeToDataInSequence(theType, data.Offset);

				HandleContent(theType, data);
			}
		}

		/// <summary>
		/// Validates whether async thread is currently operating,
		/// under normal circumstances, a synchronous read or write
		/// is not allowed, since it may disrupt the sequence.
		/// </summary>
		void ValidateAsyncWriteNotInOperation()
		{
			if (_asyncThreadOperating)
				throw new InvalidOperationException("Asynchronous write mode in operation!!!");
		}

		/// <summary>
		/// Validates whether a piece of content is already written before,
		/// each content is allowed to be written only once.
		/// </summary>
		void ValidateNotPreviouslyWritten(InternalFileParamType type)
		{
			if (_paramInfo[type].Status == Status.Fixed)
				throw new ArgumentException("Content or Header already written previously!!!");
		}

		/// <summary>
		/// Validates whether a content is written in the right sequence
		/// per the definition of the current file format specification.
		/// </summary>
		/// <param name="type"></param>
		void ValidateWritingSequence(InternalFileParamType type)
		{
			if (_paramInfo[type].Status != Status.Ready)
				throw new ArgumentException("Content or header written in the wrong order!!!");
		}

		/// <summary>
		/// Handle all headers.
		/// Some header requires additional processing, which mainly deals with
		/// restriction, such as allowable values.
		/// </summary>
		/// <param name="headerType">Type of header.</param>
		/// <param name="value">Value of the header as 32-bit unsigned integer.</param>
		void HandleHeader(InternalFileParamType headerType, int value)
		{
			switch (headerType)
			{
				case InternalFileParamType.EncCEKCount:
					ValidateEncCEKCount(value);
					// Each count header unlocks the next one, which enforces the order
					// EncCEKCount, SGNCount, SignerCertCount.
					_paramInfo[InternalFileParamType.SGNCount].Status = Status.Ready;
					break;
				case InternalFileParamType.SGNCount:
					ValidateSGNCount(value);
					_paramInfo[InternalFileParamType.SignerCertCount].Status = Status.Ready;
					break;
				case InternalFileParamType.SignerCertCount:
					ValidateSignerCertCount(value);
					break;
				default:
					// Any other header type is not caller-writable here.
					throw new CodingException();
			}

			// The value is stored only after validation, so an out-of-range count leaves the
			// header unfixed and it can be retried.
			_paramInfo[headerType].Value = value;
			_paramInfo[headerType].Status = Status.Fixed;
		}

		void ValidateEncCEKCount(int value)
		{
			if (value != 1)
				throw new ArgumentOutOfRangeException(
					"Encrypted CEK count not equal 1!!!");
		}

		void ValidateSGNCount(int value)
		{
			if (value < 0 || value > 1)
				throw new ArgumentOutOfRangeException("SGN count value must be either 0 or 1!!!");
		}

		void ValidateSignerCertCount(int value)
		{
			if (value < 0 || value > 1)
				throw new ArgumentOutOfRangeException(
					"Signer Cert count value must be either 0 or 1!!!");
		}


		/// <summary>
		/// This method is invoked exactly once after all the Plf headers 
		/// are written by the application.
		/// </summary>
		void GetReadyForWritingContent()
		{
			// Offsets of the later headers depend on both counts, so they must be updated before
			// the header size is computed.
			UpdateVariableOffsetWhichDependsOnSGNCount();
			UpdateVariableOffsetWhichDependsOnSignerCertCount();

			int headerSize = ComputeHeaderSize();

			_paramInfo[InternalFileParamType.HeaderSize].Value = headerSize;
			// File size starts at the header size, so the first content byte is written directly
			// after the header area.
			_paramInfo[InternalFileParamType.FileSize].Value = headerSize;
			FirstContent().Status = Status.Ready;
			ConfigureLastValidContent();
		}

		FileParamInfo FirstContent()
		{
			return _paramInfo[InternalFileParamType.ContentEncAlgoId];
		}

		void ConfigureLastValidContent()
		{
			// Shortens the chain to the last content that will actually be written; with both
			// counts equal to 1 the full chain is kept.
			if (_paramInfo[InternalFileParamType.SGNCount].Value == 0
				&& _paramInfo[InternalFileParamType.SignerCertCount].Value == 0)
			{
				_paramInfo[InternalFileParamType.EncCEK].NextContentRef =
					InternalFileParamType.NotUsed;
			}
			else if (_paramInfo[InternalFileParamType.SGNCount].Value == 1
				&& _paramInfo[InternalFileParamType.SignerCertCount].Value == 0)
			{
				_paramInfo[InternalFileParamType.SGNData].NextContentRef =
					InternalFileParamType.NotUsed;
			}
			else if (_paramInfo[InternalFileParamType.SGNCount].Value == 0
				&& _paramInfo[InternalFileParamType.SignerCertCount].Value == 1)
			{
				_paramInfo[InternalFileParamType.EncCEK].NextContentRef =
					InternalFileParamType.SignerCert;
			}
		}

		/// <summary>
		/// Ensure all mandatory headers are written.
		/// </summary>
		void ValidateAllHeadersWritten()
		{
			if (!AllHeaderWritten())
				throw new ArgumentException("Mandatory header not written!!!");
		}

		bool AllHeaderWritten()
		{
			return _paramInfo[InternalFileParamType.EncCEKCount].Status == Status.Fixed
				&& _paramInfo[InternalFileParamType.SGNCount].Status == Status.Fixed
				&& _paramInfo[InternalFileParamType.SignerCertCount].Status == Status.Fixed;
		}

		void ValidateBufferValid(byte[] bytes)
		{
			if (bytes == null)
				throw new ArgumentNullException("Buffer must not be null!!!");
		}

		void ValidateBufferedContentLengthDoesNotExceedMax(
			InternalFileParamType contentType, int dataLength)
		{
			if (ContentLengthExceedMax(
				_paramInfo[contentType].HeaderRef, dataLength))
				throw new ArgumentException(
				"Number of data bytes have exceeded the maximum limit!!!");
		}

		/// <summary>
		/// Validates the length of a piece of content does not exceed its predefined
		/// maximum limit.
		/// The max value of a unsigned integer with n bytes, is defined as 
		/// |1-(2^n)|.
		/// If the summation of the already-written data bytes plus the data bytes that
		/// is about to be written exceeds max, the method returns true to indicate
		/// otherwise.
		/// </summary>
		/// <param name="type">Header type associated wih the one we want to validate.
		/// Such header type store the total byte count written so far.</param>
		/// <param name="lengthToValidate">The size of data bytes that will be written.</param>
		/// <returns>True if exceeds max, false otherwise.</returns>
		bool ContentLengthExceedMax(InternalFileParamType type, int lengthToValidate)
		{
			FileParamInfo header = _paramInfo[type];

			// This is the largest unsigned value that fits the header's byte width. For example, 2
			// bytes gives 65535. For a 4-byte header the double-to-int conversion overflows, and
			// the result then depends on that conversion.
			int max = Math.Abs((int)Math.Pow(2, (header.Count * 8)) - 1);

			// Long arithmetic keeps the sum from wrapping before the comparison.
			return ((long)lengthToValidate + (long)header.Value > max);
		}

		void ValidateBufferedFileSizeDoesNotExceedMax(int increment)
		{
			if (ContentLengthExceedMax(InternalFileParamType.FileSize, increment))
				throw new ArgumentException("Maximum file size reached!!!");
		}

		void ValidateOffsetRelativeToDataInSequence(InternalFileParamType contentType,
			int offsetRelativeToData)
		{
			FileParamInfo header = _paramInfo[_paramInfo[contentType].HeaderRef];

			if (offsetRelativeToData != header.Value)
				throw new ArgumentOutOfRangeException(
					"Partial data is not written to consecutive block!!!");
		}

		void HandleContent(InternalFileParamType contentType, PlfData data)
		{
			WriteBytes(contentType, data.ContentValue, data.IsLastBlock);
		}

		void WriteBytes(InternalFileParamType contentType, byte[] data, bool isLastBlock)
		{
			FileParamInfo content = _paramInfo[contentType];
			FileParamInfo header = _paramInfo[content.HeaderRef];

			// Restrictions are updated before the bytes are written, so a final block that is
			// empty still closes the item and unlocks the next one.
			UpdateRestrictions(content, isLastBlock);
			UpdateHeaderAndContent(header, data);
			IncrementFileSize(data.Length);
		}

		void UpdateRestrictions(FileParamInfo content, bool isLastBlock)
		{
			if (isLastBlock)
			{
				// update current restriction
				content.Status = Status.Fixed;

				// update next restriction
				if (content.NextContentRef != InternalFileParamType.NotUsed)
					_paramInfo[content.NextContentRef].Status = Status.Ready;
			}
		}

		void UpdateHeaderAndContent(FileParamInfo header, byte[] content)
		{
			if (content.Length > 0)
			{
				// write the header first, since header indicates the total
				// length written so far.  This ensures that content will not
				// be out of bound, when writing partial data incrementally.
				header.Value += content.Length;
				// write data into the specified offset
				_dataSink.Write(content, _paramInfo[InternalFileParamType.FileSize].Value);
			}
		}

		void IncrementFileSize(int size)
		{
			_paramInfo[InternalFileParamType.FileSize].Value += size;
		}

		public override IThreadSignal BeginWrite(PlfData data)
		{
			ValidateNoCancellation(_operationCancelled);
			ValidateAsyncWriteNotInOperation();

			ValidateIndexValid(data.Index);
			ValidatePipeStream(data.PipeStream);

			ValidateFileParamTypeValid(data.ParamType);

			InternalFileParamType theType = ParseEnum<InternalFileParamType>((int)data.ParamType);

			ValidateNotHeader(theType);
			ValidateAllHeadersWritten();
			ValidateAvailability(theType);
			ValidateNotPreviouslyWritten(theType);
			ValidateWritingSequence(theType);

			// The flag is set before the thread starts; every synchronous Write and Finalise is
			// refused until the thread clears it.
			_asyncThreadOperating = true;
			ThreadSignal result = new ThreadSignal();
			AsyncData asyncData = new AsyncData(theType, data.PipeStream, result);

			Thread async = new Thread(AsyncStreamedModeThread);
			async.Start(asyncData);

			return result;
		}

		void ValidatePipeStream(PipeStream pipeStream)
		{
			if (pipeStream == null)
				throw new ArgumentNullException("PipeStream must not be null!!!");
			if (!pipeStream.CanRead)
				throw new ArgumentException("PipeStream is not readable!!!");
		}

		void AsyncStreamedModeThread(object data)
		{
			AsyncData asyncData = (AsyncData)data;

			try
			{
				MainOperation(asyncData);
			}
			catch (OperationCanceledException e)
			{
				// Cancellation makes this writer refuse every later Write and BeginWrite.
				_operationCancelled = true;
				asyncData.Result.AddException(e);
			}
			catch (Exception e)
			{
				asyncData.Result.AddException(e);
			}
			finally
			{
				_asyncThreadOperating = false;
				asyncData.Result.Done();
			}
		}

		void MainOperation(AsyncData asyncData)
		{
			BinaryReader reader = new BinaryReader(asyncData.PipeStream);

			while (true)
			{
				// ReadBytes returns fewer bytes only at end of stream, so an empty array means the
				// pipe has been closed by its writer.
				byte[] readBuffer = reader.ReadBytes(_asyncReadCount);

				if (readBuffer.Length == 0)
					// no more bytes, so that's it
					break;

				asyncData.Result.ThrowIfCancellationRequested();

				// Streamed overflow throws InvalidOperationException, and the error is reported
				// through the signal rather than to the caller directly.
				ValidateStreamedContentLengthDoesNotExceedMax(asyncData.Type, readBuffer.Length);
				ValidateStreamedFileSizeDoesNotExceedMax(readBuffer.Length);

				WriteBytes(asyncData.Type, readBuffer, false);
			}

			// An empty final block marks the item as fully written once the stream ends, whatever
			// the total length was.
			WriteBytes(asyncData.Type, new byte[0], true);
		}

		void ValidateStreamedContentLengthDoesNotExceedMax(
			InternalFileParamType contentType, int dataLength)
		{
			if (ContentLengthExceedMax(
				_paramInfo[contentType].HeaderRef, dataLength))
				throw new InvalidOperationException(
					"Number of data bytes have exceeded the maximum limit!!!");
		}

		void ValidateStreamedFileSizeDoesNotExceedMax(int increment)
		{
			if (ContentLengthExceedMax(InternalFileParamType.FileSize, increment))
				throw new InvalidOperationException("Maximum file size reached!!!");
		}

		/// <summary>
		/// This method is extremely important!
		/// 
		/// Indicates all data are written, and writes all headers at their offsets.
		/// </summary>
		/// <returns>Total bytes written.</returns>
		public override int Finalise()
		{
			ValidateAsyncWriteNotInOperation();
			ValidateAllHeadersWritten();
			ValidateAllMandatoryContentWritten();

			// Headers are written last, at their fixed offsets, because the length and size values
			// are known only after all content is in.
			WriteAllHeaders();

			return _paramInfo[InternalFileParamType.FileSize].Value;
		}

		void ValidateAllMandatoryContentWritten()
		{
			// Walks the chain from the first content up to the end that ConfigureLastValidContent
			// set, and requires every item on it to be complete.
			FileParamInfo content = FirstContent();

			while (true)
			{
				// check all contents that is connected as a chain
				if (content.Status != Status.Fixed)
					throw new InvalidOperationException("Not all content is written!!!");

				if (content.NextContentRef == InternalFileParamType.NotUsed)
					break;

				content = _paramInfo[content.NextContentRef];
			}
		}

		void WriteAllHeaders()
		{
			foreach (InternalFileParamType type in _paramInfo.Keys)
			{
				// Headers that are not available for the chosen counts are skipped, so they leave
				// no bytes in the file.
				if (IsHeader(type) && Available(type))
					WriteHeader(_paramInfo[type]);
			}
		}

		void WriteHeader(FileParamInfo header)
		{
			// The header width decides how many bytes are written; a width other than 1, 2 or 4
			// indicates an inconsistent table.
			switch (header.Count)
			{
				case 1:
					_dataSink.Write((byte)header.Value, header.Offset);
					break;
				case 2:
					_dataSink.Write((ushort)header.Value, header.Offset);
					break;
				case 4:
					_dataSink.Write(header.Value, header.Offset);
					break;
				default:
					throw new CodingException();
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

		public override PlfData Read(PlfData data)
		{
			throw new NotSupportedException("Synchronous Read method not supported!!!");
		}

		public override IThreadSignal BeginReadAll(IAsyncRead callerInterface)
		{
			throw new NotSupportedException("Asynchronous Read method not supported!!!");
		}

		public override IThreadSignal BeginWriteAll(IAsyncWrite callerInterface)
		{
			throw new NotSupportedException("Asynchronous Write method not supported!!!");
		}

		public override PlfParam[] SupportedParams
		{
			get
			{
				ValidateAsyncWriteNotInOperation();

				List<PlfParam> result = new List<PlfParam>();

				result.Add(PlfParam.EncCEKCount);
				result.Add(PlfParam.SGNCount);
				result.Add(PlfParam.SignerCertCount);
				result.Add(PlfParam.ContentEncAlgoId);
				result.Add(PlfParam.EncAlgoParam);
				result.Add(PlfParam.EncContentData);
				result.Add(PlfParam.HashAlgoId);
				result.Add(PlfParam.EncContentDataHash);
				result.Add(PlfParam.CEKEncAlgoId);
				result.Add(PlfParam.CEKEncAlgoParam);
				result.Add(PlfParam.EncCEK);

				// Optional items are listed only once their count header is fixed and the item is
				// available for that count.
				if (_paramInfo[InternalFileParamType.SGNCount].Status == Status.Fixed
					&& Available(InternalFileParamType.SGNAlgoId))
				{
					result.Add(PlfParam.SGNAlgoId);
					result.Add(PlfParam.SGNData);
				}

				if (_paramInfo[InternalFileParamType.SignerCertCount].Status == Status.Fixed
					&& Available(InternalFileParamType.SignerCert))
				{
					result.Add(PlfParam.SignerCert);
				}

				return result.ToArray();
			}
		}

		public override PlfFixedHeader FixedHeader
		{
			get { return _fixedHeader; }
		}
	}
}
