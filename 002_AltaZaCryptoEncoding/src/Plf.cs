using System;
using System.IO;
using System.Text;
using System.ComponentModel;


namespace AltaZa.Crypto.Encoding {

public abstract class Plf {

  #region Constant

  const Int32 _magicNumberOffset = 0;
  const Int32 _magicNumberByteCount = 2;

  const Int32 _versionOffset = 6;
  const Int32 _versionByteCount = 2;

  #endregion

  internal abstract void Initialise();
  
  internal abstract Boolean IsHeader(PlfParam type);
  internal abstract Int32 OccurenceCount(PlfParam type);

  public abstract PlfFixedHeader FixedHeader {
    get;
  }

  public abstract PlfParam[] SupportedParams {
    get;
  }

  /// <summary>
  /// Call this method before disposing the instance. Available only if Mode=Synchronous!!!
  /// </summary>
  /// <returns>number of bytes written</returns>
  public abstract Int32 Finalise();

  /// <summary>
  /// Synchronous read. Available only if in Synchronous mode.
  /// This can only be used to read header field or field where there is only one entry.
  /// </summary>
  public abstract PlfData Read(PlfData data);

  /// <summary>
  /// Synchronous write. Available only if in Synchronous mode.
  /// This can only be used to write/update header field or field where there is only one entry.
  /// </summary>
  public abstract void Write(PlfData data);

  /// <summary>
  /// Asynchronous read.Available only if in Asynchronous mode.
  /// This can only be used to read non-header field or field where there are more than one entry.
  /// </summary>
  public abstract IThreadSignal BeginRead(PlfData data);

  /// <summary>
  /// Asynchronous write. Available only if in Asynchronous mode.
  /// This can only be used to write/update non-header field or field where there are more than one entry.
  /// </summary>
  public abstract IThreadSignal BeginWrite(PlfData data);

  /// <summary>
  /// Read all entries for this field type asynchronously. Available only if in Asynchronous mode.
  /// </summary>
  public abstract IThreadSignal BeginReadAll(IAsyncRead callerInterface);

  /// <summary>
  /// Write all entry read asynchronously Available only if in Asynchronous mode.
  /// </summary>
  public abstract IThreadSignal BeginWriteAll(IAsyncWrite callerInterface);
    
  #region Transaction Factories

  ////////////////////////////////////
  // Transaction Factories
  public static Boolean IsPlfEncoding(Stream data) {

    // The reader is not disposed, so the caller's stream stays open; it advances the stream
    // position by up to two bytes and nothing restores it.
    BinaryReader reader = new BinaryReader(data);
    Byte[] raw = reader.ReadBytes(_magicNumberByteCount);

    // An empty or one-byte stream cannot hold the signature, so it is reported as not this
    // encoding rather than throwing.
    if (raw.Length < _magicNumberByteCount) {
      return false;
    }

    // Only the two ASCII bytes are checked here; version and other header fields are not
    // validated, unlike GetReader.
    if (raw[0]==(Byte)'S' &&
        raw[1]==(Byte)'L') {
      return true;
    }

    return false;
  }


  public static Plf GetReader(Stream dataSource) {
    return GetReader(dataSource, PlfMode.Synchronous, false);
  }

  public static Plf GetReader(
    Stream dataSource,
    PlfMode mode,
    Boolean writeActivityLog) {

    // The stream must be readable and seekable because the fixed header is read at absolute
    // offsets (0 and 6) rather than in sequence.
    ValidateDataSource(dataSource);
    ValidateEnum<PlfMode>((Int32)mode);

    // Header parsing happens before any reader exists, so an unrecognised magic number or version
    // throws before construction.
    PlfFixedHeader h = ReadFixedHeader(dataSource);
    
    Plf plfReader = GetSupportedReader(
      dataSource,
      h,
      mode);
    // Initialise is called only after the concrete reader, and its async wrapper if any, is
    // chosen, so it runs on the object handed back.
    plfReader.Initialise();

    return plfReader;
  }

  private static void ValidateDataSource(Stream dataSource) {
    if (dataSource==null) {
      throw new ArgumentNullException("DataSource cannot be null!!!");
    }
    if (!dataSource.CanRead) {
      throw new ArgumentException("Stream is not readable!!!");
    }
    if (!dataSource.CanSeek) {
      throw new ArgumentException("Stream is not seekable!!!");
    }
  }

  protected static void ValidateEnum<TEnum>(Int32 enumValue) {
    if (!Enum.IsDefined(typeof(TEnum), enumValue)) {
      throw new InvalidEnumArgumentException(
        String.Format("{0} value not supported for this version!!!", typeof(TEnum)),
        enumValue,
        typeof(TEnum));
    }
  }

  private static PlfFixedHeader ReadFixedHeader(Stream dataSource) {

    Byte[] raw = ReadMagicNumber(dataSource);
    // A value of zero in the two bytes, either all-zero or absent, is rejected as an invalid file
    // before any further interpretation.
    ValidateRaw(raw);

    String magicNumberName = ConvertToString(raw);
    // The magic number must spell an enum member name exactly; Enum.Parse below is only reached
    // for names that already matched, so it cannot throw for a bad name.
    ValidateRecognizedMagicNumber(magicNumberName);

    PlfMagicNumber m = ParseEnum<PlfMagicNumber>(magicNumberName);


    raw = ReadVersion(dataSource);
    ValidateRaw(raw);

    PlfVersion v = ConvertToPlfVersion(raw);
    // Only version 1.0 is accepted here, which keeps GetSynchronousReader's version check in step;
    // adding a version means changing both.
    ValidateRecognizedVersion(v);
  
    return new PlfFixedHeader(m, v);
  }

  private static Byte[] ReadMagicNumber(Stream dataSource) {
    return ReadBytes(dataSource, _magicNumberOffset, _magicNumberByteCount);
  }

  private static Byte[] ReadBytes(Stream dataSource, Int32 offset, Int32 count) {
    try {
      // Any short read surfaces as InvalidFileFormatException, so callers see a format error
      // rather than EndOfStreamException.
      return new EndianBinaryReader(dataSource).ReadBytes(offset, count);
    }
    catch(EndOfStreamException e) {               
      throw new InvalidFileFormatException(
        "The actual size of the file is invalid!!!", 
        e);
    }      
  }

  private static void ValidateRaw(Byte[] bytes) {
    Int32 intVal = Bytes2BigEndianInt16(bytes);
    if (intVal == 0) {
      throw new InvalidFileFormatException(
        "Invalid file!!!");
    }
  }

  /// <summary>
  /// Big-endian: bytes {0x01, 0x02} give 0x0102 = 258. Needs at least two bytes in the array.
  /// </summary>
  protected static Int32 Bytes2BigEndianInt16(Byte[] bytes) {
    return (bytes[0] << 8) | bytes[1];
  }

  private static String ConvertToString(Byte[] bytes) {
    return new ASCIIEncoding().GetString(bytes);
  }

  private static void ValidateRecognizedMagicNumber(String indicatedMagicNumber) {
    String[] authorizedMagicNumbers = Enum.GetNames(typeof(PlfMagicNumber));
    foreach (String authorized in authorizedMagicNumbers) {
      if (authorized==indicatedMagicNumber) {
        return;
      }
    }
    throw new UnrecognizedFileFormatException("Unrecognized file!!!");
  }

  private static TEnum ParseEnum<TEnum>(String name) {
    return (TEnum)Enum.Parse(typeof(TEnum),name);
  }

  private static Byte[] ReadVersion(Stream dataSource) {
    return ReadBytes(dataSource, _versionOffset, _versionByteCount);
  }

  private static PlfVersion ConvertToPlfVersion(Byte[] bytes) {
    return new PlfVersion(bytes[0], bytes[1]);
  }

  private static void ValidateRecognizedVersion(PlfVersion v) {
    if (v.Major==1 && v.Minor==0) {
      return;
    }
    throw new UnrecognizedFileFormatException("Unrecognized file version!!!");
  }


  private static Plf GetSupportedReader(
    Stream dataSource,
    PlfFixedHeader h,
    PlfMode mode) {

    Plf plf = GetSynchronousReader(dataSource, h);

    switch(mode) {
      case PlfMode.Synchronous:
        return plf;

      // Every mode other than Synchronous falls through here; ValidateEnum earlier restricts mode
      // to defined PlfMode values.
      default:  // PlfMode.Asynchronous
        return new AsyncPlfReader(plf);        
    }
  }

  private static Plf GetSynchronousReader(
    Stream dataSource,
    PlfFixedHeader h) {

    if (h.MagicNumber==PlfMagicNumber.SL &&
      h.Version.Major==1 &&
      h.Version.Minor==0) {

      return new PlfReaderVer1pt0(dataSource, h);
    }

    // Unreachable while ReadFixedHeader accepts only SL 1.0; it throws if the two checks ever
    // drift apart.
    throw new CodingException();       // SHOULD NEVER HAPPEN
  }
  
  public static Plf GetWriter(Stream dataSink, PlfMagicNumber m) {
    return GetWriter(dataSink, m, PlfVer.OnePtZero, PlfMode.Synchronous, false);
  }

  public static Plf GetWriter(
    Stream dataSink,
    PlfMagicNumber m,
    PlfVer v,
    PlfMode mode,
    Boolean writeActivityLog) {

    ValidateDataSink(dataSink);

    ValidateEnum<PlfMagicNumber>((Int32)m);
    ValidateEnum<PlfVer>((Int32)v);
    ValidateEnum<PlfMode>((Int32)mode);

    // The enum is mapped to the numeric version written into the header; for OnePtZero this gives
    // major 1, minor 0.
    PlfVersion version = GetVersion(v);

    PlfFixedHeader h = new PlfFixedHeader(m, version);


    Plf plfWriter = GetSupportedWriter(
      dataSink,
      h,
      mode);
    plfWriter.Initialise();

    return plfWriter;
  }

  private static void ValidateDataSink(Stream dataSink) {
    if (dataSink==null) {
      throw new ArgumentNullException("DataSink cannot be null!!!");
    }
    if (!dataSink.CanWrite) {
      throw new ArgumentException("Stream is not writable!!!");
    }
    if (!dataSink.CanSeek) {
      throw new ArgumentException("Stream is not seekable!!!");
    }
  }

  private static PlfVersion GetVersion(PlfVer v) {
    switch (v) {
      case PlfVer.OnePtZero:
        return new PlfVersion(1, 0);

      default:
        throw new InvalidEnumArgumentException(
          String.Format("{0} value not supported for this version!!!", v.GetType()),
          (Int32)v,
          v.GetType());
    }
  }

  private static Plf GetSupportedWriter(
    Stream dataSink,
    PlfFixedHeader h,
    PlfMode mode) {
    
    Plf plf = GetSynchronousWriter(dataSink, h);

    switch(mode) {
      case PlfMode.Synchronous:
        return plf;

      default:  // PlfMode.Asynchronous
        return new AsyncPlfWriter(plf);        
    }
  }

  private static Plf GetSynchronousWriter(
    Stream dataSink,
    PlfFixedHeader h) {

    if (h.MagicNumber==PlfMagicNumber.SL &&
        h.Version.Major==1 &&
        h.Version.Minor==0) {
      
      return new PlfWriterVer1pt0(dataSink, h);
    }

    // Reached only if a magic number or version passes ValidateEnum but has no writer here.
    throw new CodingException();       // SHOULD NEVER HAPPEN
  }
    #endregion
}
}
