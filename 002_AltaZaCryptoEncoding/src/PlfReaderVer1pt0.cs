using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace AltaZa.Crypto.Encoding
{
    /// <summary>
    /// PLF file reader.
    /// </summary>
    public sealed class PlfReaderVer1pt0 : PlfVer1pt0
    {
        /// <summary>
        /// All reads go through this reader with absolute offsets, so the caller's stream must
        /// support seeking; the reader never closes it.
        /// </summary>
        EndianBinaryReader _dataSource;

        PlfFixedHeader _fixedHeader;

        // Used to tell other threads if operation cancelled.
        volatile bool _operationCancelled;

        // Used to check if there are other threads in asynchronous operation.
        volatile bool _asyncThreadOperating;

        /// <summary>
        /// Block size in bytes for streamed reads; a 5000 byte section goes out as writes of 2048,
        /// 2048 and 904.
        /// </summary>
        internal int _asyncWriteCount = 2048;

        /// <summary>
        /// Constructs a PlfReaderVer1pt0 object for use. If unsuccessful, throws exceptions.
        /// </summary>
        /// <param name="dataSource">
        /// Defines stream of data to be read. Stream must be readable. Stream also needs to be searchable as Begin* functions require so. This object does not take ownership of stream in the sense that if exception or otherwise, it will not close the stream it is reading. So, ensure to close it properly. Use C# using blocks whenever you can.
        /// </param>
        /// <param name="fixedHeader">
        /// Defines the return value in FixedHeader property.
        /// </param>
        internal PlfReaderVer1pt0(Stream dataSource, PlfFixedHeader fixedHeader)
        {
            _dataSource = new EndianBinaryReader(dataSource); // Best let other classes shield us from invalid streams.
            _fixedHeader = fixedHeader;
            _paramInfo = new Dictionary<InternalFileParamType, FileParamInfo>();
            _operationCancelled = false;
            _asyncThreadOperating = false;
        }

        /// <summary>
        /// Implements the base class method.
        /// </summary>
        internal override void Initialise()
        {
            // Order matters: the count headers must be read before variable offsets are fixed, and
            // every header must be read before any size is validated.
            PumpHeaderIntoDictionary();
            UpdateVariableHeader(); // Variable headers depend on stream as well, so update those.
            int computedHeaderSize = ComputeHeaderSize();
            // Skips the headers already read so each is read only once; their values shape the
            // defaults of the remaining variable headers.
            ReadAllHeaderNotAlreadyRead(); // Read all headers into dictionary----this will effect CEK iv, ESK iv and other variable header content defaults. Must do this before validation!
            // Header size is computed before the remaining headers are read but is compared only
            // after, against the stored value.
            ValidateHeaderSize(computedHeaderSize);
            long computedFileSize = ComputeFileSize(computedHeaderSize);
            ValidateFileSize(computedFileSize);
            // Reserved must be zero, and the counts are checked after the sizes so that a bad
            // count is reported only on an otherwise consistent file.
            ValidateReserved();
            ValidateCount();
            // Content sections follow the header back to back, so their offsets can only be placed
            // once the header size is known.
            PumpContentIntoDictionary(computedHeaderSize);
        }

        /// <summary>
        /// For those headers whose values depends on the actual stream, we will need the update those as well. There are at least two of these! The iv for CEK and the iv for ESK.
        /// </summary>
        void UpdateVariableHeader()
        {
            // The SGN count is read first because it moves the offsets of every header after it.
            ReadHeader(InternalFileParamType.SGNCount);
            UpdateVariableOffsetWhichDependsOnSGNCount();
            // The signer certificate count does the same for the headers that follow it.
            ReadHeader(InternalFileParamType.SignerCertCount);
            UpdateVariableOffsetWhichDependsOnSignerCertCount();
        }

        /// <summary>
        /// Reads a header from stream and puts it into the header dictionary.
        /// </summary>
        void ReadHeader(InternalFileParamType type)
        {
            // Get the same variable. We are just reading in here. For speed and reference based coding. Don't mess with it.
            FileParamInfo p = _paramInfo[type]; // Note, we have already initialised all headers.
            try
            {
                // The header width in bytes chooses the read; any width other than 1, 2 or 4 is
                // treated as a coding error, not a file error.
                switch (p.Count)
                {
                    case 1: // 1 byte header
                        p.Value = _dataSource.ReadByte(p.Offset);
                        break;
                    case 2: // 2 bytes header
                        p.Value = _dataSource.ReadUInt16(p.Offset);
                        break;
                    case 4: // 4 bytes header
                        uint length = _dataSource.ReadUInt32(p.Offset);
                        ValidateMaxHeaderLength(length);
                        // The cast is safe only because the value was just checked against
                        // int.MaxValue; larger values would turn negative.
                        p.Value = (int)length; // int.MaxValue is the maximum allowed!
                        break;
                    default:
                        throw new CodingException();
                }
            }
            catch (EndOfStreamException e)
            {
                // A header lying past the end of the stream means the file is truncated, so this
                // is reported as a format error.
                throw new InvalidFileFormatException("The actual size of the file is invalid!!!", e);
            }
        }

        void ValidateMaxHeaderLength(uint length)
        {
            // Lengths are held as int, so any stored value above int.MaxValue is rejected rather
            // than wrapped.
            if (length > int.MaxValue)
                throw new InvalidFileFormatException("Maximum value for header exceeded!!!");
        }

        /// <summary>
        /// Reads all headers that has not been read. But make sure the constructor main input stream is searchable.
        /// </summary>
        void ReadAllHeaderNotAlreadyRead()
        {
            foreach (InternalFileParamType type in _paramInfo.Keys)
                if (IsHeader(type) && Available(type) && !AlreadyRead(type))
                    ReadHeader(type);
        }

        bool AlreadyRead(InternalFileParamType type)
        {
            // These four are read before this pass: the two counts by UpdateVariableHeader, and
            // magic number and version with the fixed header.
            return type == InternalFileParamType.SGNCount
                || type == InternalFileParamType.SignerCertCount
                || type == InternalFileParamType.MagicNumber
                || type == InternalFileParamType.Version;
        }

        void ValidateHeaderSize(int computedHeaderSize)
        {
            int headerSize = _paramInfo[InternalFileParamType.HeaderSize].Value;
            if (headerSize != computedHeaderSize)
                throw new InvalidFileFormatException("Computed and read header size does not match!!!");
        }

        /// <summary>
        /// Computes the total file size.
        /// </summary>
        long ComputeFileSize(int headerSize)
        {
            // File size is the header size plus every content length header; for a 100 byte header
            // with sections of 10 and 50, it gives 160.
            long size = headerSize;
            // The sum is in long, so very large declared lengths cannot wrap before the comparison.
            foreach (InternalFileParamType type in _paramInfo.Keys)
                if (ContributeToFileSize(type))
                    size += _paramInfo[type].Value;
            return size;
        }

        bool ContributeToFileSize(InternalFileParamType type)
        {
            return _paramInfo[type].Type == InfoType.ContentLengthHeader;
        }

        void ValidateFileSize(long computedFileSize)
        {
            int fileSize = _paramInfo[InternalFileParamType.FileSize].Value;
            if (fileSize != computedFileSize)
                throw new InvalidFileFormatException("Computed and read file size does not match!!!");
        }

        void ValidateReserved()
        {
            if (_paramInfo[InternalFileParamType.Reserved].Value != 0)
                throw new InvalidFileFormatException("Invalid reserved value!!!");
        }

        void ValidateCount()
        {
            ValidateEncCEKCount(_paramInfo[InternalFileParamType.EncCEKCount].Value);
            ValidateSGNCount(_paramInfo[InternalFileParamType.SGNCount].Value);
            ValidateSignerCertCount(_paramInfo[InternalFileParamType.SignerCertCount].Value);
        }

        void ValidateEncCEKCount(int value)
        {
            // Exactly one encrypted CEK is allowed; zero counts as invalid, just like two.
            if (value != 1)
                throw new InvalidFileFormatException("Encrypted CEK count not equal 1!!!");
        }

        void ValidateSGNCount(int value)
        {
            // Signature and signer certificate are optional, so each count is either 0 or 1.
            if (value < 0 || value > 1)
                throw new InvalidFileFormatException("SGN count value must be either 0 or 1!!!");
        }

        void ValidateSignerCertCount(int value)
        {
            if (value < 0 || value > 1)
                throw new InvalidFileFormatException("Signer Cert count value must be either 0 or 1!!!");
        }

        /// <summary>
        /// Populates the dictionary with all contents info.
        /// </summary>
        void PumpContentIntoDictionary(int headerSize)
        {
            // This order has to match the on-disk layout; each section starts where the one before
            // it ends.
            int offset = headerSize;
            offset += PumpOneContent(InternalFileParamType.ContentEncAlgoIdLen, InternalFileParamType.ContentEncAlgoId, offset);
            offset += PumpOneContent(InternalFileParamType.EncAlgoParamLen, InternalFileParamType.EncAlgoParam, offset);
            offset += PumpOneContent(InternalFileParamType.EncContentDataLen, InternalFileParamType.EncContentData, offset);
            offset += PumpOneContent(InternalFileParamType.HashAlgoIdLen, InternalFileParamType.HashAlgoId, offset);
            offset += PumpOneContent(InternalFileParamType.EncContentDataHashLen, InternalFileParamType.EncContentDataHash, offset);
            offset += PumpOneContent(InternalFileParamType.CEKEncAlgoIdLen, InternalFileParamType.CEKEncAlgoId, offset);
            offset += PumpOneContent(InternalFileParamType.CEKEncAlgoParamLen, InternalFileParamType.CEKEncAlgoParam, offset);
            offset += PumpOneContent(InternalFileParamType.EncCEKLen, InternalFileParamType.EncCEK, offset);
            // The signature and certificate sections exist only when their counts made them
            // available, so they are appended last and only if present.
            if (Available(InternalFileParamType.SGNAlgoId))
                offset += PumpOneContent(InternalFileParamType.SGNAlgoIdLen, InternalFileParamType.SGNAlgoId, offset);
            if (Available(InternalFileParamType.SGNData))
                offset += PumpOneContent(InternalFileParamType.SGNDataLen, InternalFileParamType.SGNData, offset);
            if (Available(InternalFileParamType.SignerCert))
                offset += PumpOneContent(InternalFileParamType.SignerCertDataLen, InternalFileParamType.SignerCert, offset);
        }

        /// <summary>
        /// Returns the content size.
        /// </summary>
        int PumpOneContent(InternalFileParamType header, InternalFileParamType content, int offset)
        {
            int size = _paramInfo[header].Value;
            // Adding the same content type twice throws, so this must run only once per reader.
            _paramInfo.Add(content, new FileParamInfo(InfoType.Content, 0, offset, size, Status.Fixed));
            return size;
        }

        /// <summary>
        /// Implements the base class method.
        /// </summary>
        public override PlfData Read(PlfData data)
        {
            ValidateNoCancellation(_operationCancelled);
            // Synchronous reads are refused while a streamed read is running, since both share the
            // same underlying reader.
            ValidateAsyncThreadNotInOperation();
            ValidateIndexValid(data.Index);
            ValidateFileParamTypeValid(data.ParamType);
            InternalFileParamType type = ParseEnum<InternalFileParamType>((int)data.ParamType);
            ValidateAvailability(type);
            if (IsHeader(type))
            {
                return UpdateHeaderData(data, HandleHeader(type));
            }
            // Header requests return before these checks, so their offset and count are ignored.
            ValidateOffsetValid(type, data.Offset);
            ValidateCountValid(type, data.Count);
            // A count of zero asks for the whole section, which is allowed only from offset zero.
            ValidateOffsetAndCountValid(data.Offset, data.Count);
            byte[] buffer = HandleContent(type, data.Offset, data.Count);
            return UpdateContentData(type, data, buffer);
        }

        void ValidateAsyncThreadNotInOperation()
        {
            if (_asyncThreadOperating)
                throw new InvalidOperationException("Asynchronous read mode in operation!!!");
        }

        int HandleHeader(InternalFileParamType headerType)
        {
            return _paramInfo[headerType].Value;
        }

        PlfData UpdateHeaderData(PlfData data, int value)
        {
            data.HeaderValue = value;
            return data;
        }

        void ValidateOffsetValid(InternalFileParamType internalType, int offsetRelativeToData)
        {
            int length = _paramInfo[internalType].Count;
            // A section of zero length accepts any offset; HandleContent then returns an empty
            // array.
            if (length == 0)
                return;
            if (offsetRelativeToData < 0 || offsetRelativeToData >= length)
                throw new ArgumentOutOfRangeException("Value of offsetRelativeToData is out of range!!!");
        }

        void ValidateCountValid(InternalFileParamType internalType, int count)
        {
            if (count < 0)
                throw new ArgumentOutOfRangeException("Value of count is out of range!!!");
        }

        void ValidateOffsetAndCountValid(int offsetRelativeToData, int count)
        {
            if (count == 0 && offsetRelativeToData != 0) // Complete block must be shown in count == 0 case.
                throw new ArgumentOutOfRangeException("Value of offset must be zero when value of count is zero!!!");
        }

        byte[] HandleContent(InternalFileParamType contentType, int offsetRelativeToData, int count)
        {
            try // Indicative of a malformed PLF file.
            {
                // When the offset sits at the section end (or past it in an empty section), nothing
                // is read and an empty array is returned; the streamed loop uses this as its end
                // marker.
                if (_paramInfo[contentType].Count - offsetRelativeToData <= 0)
                    return new byte[] { };
                int byteToRead = DetermineNoOfBytesToRead(contentType, offsetRelativeToData, count);
                int starting = _paramInfo[contentType].Offset; // In absolute reference..
                return _dataSource.ReadBytes(starting + offsetRelativeToData, byteToRead);
            }
            catch (EndOfStreamException e)
            {
                throw new InvalidFileFormatException("Length of file is invalid!!!", e);
            }
        }

        int DetermineNoOfBytesToRead(InternalFileParamType contentType, int offsetRelativeToData, int count)
        {
            // Zero reads the whole section; a count at or past the remaining bytes is cut to what
            // remains, so 100 bytes at offset 90 with count 20 reads 10.
            if (count == 0)
                return _paramInfo[contentType].Count; // Read all
            if (IsReadLastBlock(contentType, offsetRelativeToData, count))
                return _paramInfo[contentType].Count - offsetRelativeToData;
            return count;
        }

        bool IsReadLastBlock(InternalFileParamType contentType, int offsetRelativeToData, int count)
        {
            return count >= (_paramInfo[contentType].Count - offsetRelativeToData);
        }

        PlfData UpdateContentData(InternalFileParamType internalType, PlfData dataContainer, byte[] data)
        {
            dataContainer.ContentValue = data;
            // A read is the last block when it asked for the whole section or reached the section
            // end.
            if (IsReadComplete(dataContainer.Offset, dataContainer.Count) || IsReadLastBlock(internalType, dataContainer.Offset, dataContainer.Count))
                dataContainer.IsLastBlock = true;
            return dataContainer;
        }

        bool IsReadComplete(int offsetRelativeToData, int count)
        {
            return offsetRelativeToData == 0 && count == 0;
        }

        /// <summary>
        /// Implements the base class method.
        /// </summary>
        public override IThreadSignal BeginRead(PlfData data)
        {
            // A cancelled streamed read leaves this reader unusable for any later call.
            ValidateNoCancellation(_operationCancelled); // Ensure previous async operation has terminated.
            ValidateAsyncThreadNotInOperation();
            ValidateIndexValid(data.Index);
            ValidatePipeStream(data.PipeStream);
            ValidateFileParamTypeValid(data.ParamType);
            InternalFileParamType type = ParseEnum<InternalFileParamType>((int)data.ParamType);
            ValidateAvailability(type);
            // Only content sections can be streamed, since headers are already in memory.
            ValidateNotHeader(type);

            // Set before the thread starts so that no other call can start between the check above
            // and the start.
            _asyncThreadOperating = true;

            ThreadSignal signal = new ThreadSignal();
            AsyncData asyncData = new AsyncData(type, data.PipeStream, signal);
            Thread asyncThread = new Thread(AsyncStreamedModeThread);
            asyncThread.Start(asyncData); // Call back passes in the returned signal.
            return signal;
        }

        void ValidatePipeStream(PipeStream pipeStream)
        {
            if (pipeStream == null)
                throw new ArgumentNullException("PipeStream must not be null!!!");
            if (!pipeStream.CanWrite)
                throw new ArgumentException("PipeStream is not writable!!!");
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
                // Cancellation poisons the reader, so every later Read or BeginRead throws.
                _operationCancelled = true;
                asyncData.Result.AddException(e);
            }
            catch (Exception e)
            {
                asyncData.Result.AddException(e);
            }
            finally
            {
                try
                {
                    // Closing the outer pipe lets the consumer see end of data even after a
                    // failure; errors while closing are added to the result as well.
                    asyncData.PipeStream.CloseOuterButNotInnerStream(); // To signal the other stream class that this thread is done.
                }
                catch (Exception e)
                {
                    asyncData.Result.AddException(e);
                }
                // The busy flag is cleared before Done so that a caller woken by the signal can
                // start a new operation.
                _asyncThreadOperating = false;
                asyncData.Result.Done();
            }
        }

        void MainOperation(AsyncData asyncData)
        {
            BinaryWriter writer = new BinaryWriter(asyncData.PipeStream);
            int offset = 0;
            while (true)
            {
                // Reads fixed blocks until an empty one comes back at the section end; an empty
                // section writes nothing.
                byte[] buffer = HandleContent(asyncData.Type, offset, _asyncWriteCount);
                if (buffer.Length == 0)
                    break;
                // Checked after reading but before writing, so a cancelled block is never pushed
                // into the pipe.
                asyncData.Result.ThrowIfCancellationRequested(); // So that accumulated bytes in pipe stream can be flushed as soon as possible.
                writer.Write(buffer);
                offset += buffer.Length;
            }
        }

        /// <summary>
        /// Implements the base class method.
        /// </summary>
        public override PlfParam[] SupportedParams
        {
            get
            {
                ValidateAsyncThreadNotInOperation();
                List<PlfParam> supportedParams = new List<PlfParam>();
                supportedParams.Add(PlfParam.ContentEncAlgoIdLen);
                supportedParams.Add(PlfParam.EncAlgoParamLen);
                supportedParams.Add(PlfParam.EncContentDataLen);
                supportedParams.Add(PlfParam.HashAlgoIdLen);
                supportedParams.Add(PlfParam.EncContentDataHashLen);
                supportedParams.Add(PlfParam.EncCEKCount);
                supportedParams.Add(PlfParam.CEKEncAlgoIdLen);
                supportedParams.Add(PlfParam.CEKEncAlgoParamLen);
                supportedParams.Add(PlfParam.EncCEKLen);
                supportedParams.Add(PlfParam.SGNCount);
                // The length headers of optional sections are offered only when those sections
                // exist in this file.
                if (Available(InternalFileParamType.SGNAlgoIdLen))
                {
                    supportedParams.Add(PlfParam.SGNAlgoIdLen);
                    supportedParams.Add(PlfParam.SGNDataLen);
                }
                supportedParams.Add(PlfParam.SignerCertCount);
                if (Available(InternalFileParamType.SignerCertDataLen))
                {
                    supportedParams.Add(PlfParam.SignerCertDataLen);
                }
                supportedParams.Add(PlfParam.ContentEncAlgoId);
                supportedParams.Add(PlfParam.EncAlgoParam);
                supportedParams.Add(PlfParam.EncContentData);
                supportedParams.Add(PlfParam.HashAlgoId);
                supportedParams.Add(PlfParam.EncContentDataHash);
                supportedParams.Add(PlfParam.CEKEncAlgoId);
                supportedParams.Add(PlfParam.CEKEncAlgoParam);
                supportedParams.Add(PlfParam.EncCEK);
                if (Available(InternalFileParamType.SGNAlgoId))
                {
                    supportedParams.Add(PlfParam.SGNAlgoId);
                    supportedParams.Add(PlfParam.SGNData);
                }
                if (Available(InternalFileParamType.SignerCert))
                {
                    supportedParams.Add(PlfParam.SignerCert);
                }
                return supportedParams.ToArray();
            }
        }

        /// <summary>
        /// Implements the base class method.
        /// </summary>
        internal override bool IsHeader(PlfParam type)
        {
            ValidateFileParamTypeValid(type);
            InternalFileParamType internalType = ParseEnum<InternalFileParamType>((int)type);
            return _paramInfo[internalType].Type != InfoType.Content;
        }

        /// <summary>
        /// Implements the base class method.
        /// </summary>
        internal override int OccurenceCount(PlfParam type)
        {
            ValidateFileParamTypeValid(type);
            InternalFileParamType internalType = ParseEnum<InternalFileParamType>((int)type);
            // An unavailable type reports zero occurrences; every available type occurs exactly
            // once in this version.
            if (Available(internalType)) // Not accessable type is same as number of occurences being 0.
                return 1;
            return 0;
        }

        /// <summary>
        /// Throws NotSupportedException when instance is reader.
        /// </summary>
        public override int Finalise()
        {
            throw new NotSupportedException("Finalise method not supported!!!");
        }

        /// <summary>
        /// Throws NotSupportedException when instance is reader.
        /// </summary>
        public override IThreadSignal BeginWrite(PlfData data)
        {
            throw new NotSupportedException("Asynchronous write method not supported!!!");
        }

        /// <summary>
        /// Throws NotSupportedException when instance is reader.
        /// </summary>
        public override void Write(PlfData data)
        {
            throw new NotSupportedException("Synchronous Write method not supported!!!");
        }

        /// <summary>
        /// Throws NotSupportedException when instance is reader.
        /// </summary>
        public override IThreadSignal BeginReadAll(IAsyncRead callerInterface)
        {
            throw new NotSupportedException("Asynchronous Read method not supported!!!");
        }

        /// <summary>
        /// Throws NotSupportedException when instance is reader.
        /// </summary>
        public override IThreadSignal BeginWriteAll(IAsyncWrite callerInterface)
        {
            throw new NotSupportedException("Asynchronous Write method not supported!!!");
        }

        public override PlfFixedHeader FixedHeader
        {
            get { return _fixedHeader; }
        }
    }
}
