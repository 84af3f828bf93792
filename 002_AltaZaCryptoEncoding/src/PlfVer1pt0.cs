/*
 * Abstract base for version 1.0 readers and writers of the format whose fixed header Plf parses.
 * It keeps a dictionary mapping each internal field type to a FileParamInfo that records where the
 * field sits, how many bytes it spans, its value and its status. PumpHeaderIntoDictionary loads
 * the fixed part of the layout. The signature and signer-certificate fields sit at offsets that
 * depend on earlier count values, so they are placed later by the two UpdateVariableOffset
 * methods. The remaining helpers check a request and throw before any read or write proceeds.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.ComponentModel;


namespace AltaZa.Crypto.Encoding {
public abstract class PlfVer1pt0 : Plf {
  /// <summary>
  /// Describes one field of the file: its kind, value, byte offset, byte length and status.
  /// HeaderRef and NextContentRef can link it to other fields.
  /// </summary>
  protected sealed class FileParamInfo {
    ////////////////////////////
    // Members

    private InfoType _classType;

    private Int32 _value;
    private Int32 _offset;
    private Int32 _byteCount;
    private Status _status;
    
    private InternalFileParamType _headerRef;
    private InternalFileParamType _nextContentRef;


    ////////////////////////////
    // Properties
    
    public Int32 Offset {
      set {
        this._offset = value;
      }
      get {
        return this._offset;
      }
    }

    public Int32 Count {
      set {
        this._byteCount = value;
      }
      get {
        return this._byteCount;
      }
    }

    public Int32 Value {
      set {
        this._value = value;
      }
      get {
        return this._value;
      }
    }

    public Status Status {
      set {
        this._status = value;
      }
      get {
        return this._status;
      }
    }

    public InternalFileParamType HeaderRef {
      get { return this._headerRef; }
    }

    public InternalFileParamType NextContentRef {
      set {
        this._nextContentRef = value;
      }
      get {
        return this._nextContentRef;
      }
    }

    public InfoType Type {
      get {
        return this._classType;
      }
    }
    
    /// <summary>
    /// Used when the byte length is not yet known. Count starts at 0 and Value keeps its default of
    /// 0.
    /// </summary>
    internal FileParamInfo(
      InfoType type,
      Int32 offset,
      Status status,
      InternalFileParamType headerRef,
      InternalFileParamType nextContentRef ) {
      
      this._classType = type;
      this._offset = offset;
      this._status = status;
      this._headerRef = headerRef;
      this._nextContentRef = nextContentRef;
      this._byteCount = 0;    // as yet to be determined.
    }

    /// <summary>
    /// Used when offset and length are known up front, as in PumpHeaderIntoDictionary. Neither link
    /// is used.
    /// </summary>
    internal FileParamInfo(
      InfoType type,
      Int32 value,
      Int32 offset,
      Int32 byteCount,
      Status status) {

      this._classType = type;
      this._value = value;
      this._offset = offset;
      this._byteCount = byteCount;
      this._status = status;
      this._headerRef =
      this._nextContentRef = InternalFileParamType.NotUsed;
    }
  }



  /// <summary>
  /// ComputeHeaderSize and IsHeader treat every kind except Content as part of the header.
  /// </summary>
  protected enum InfoType {
    StaticHeader,
    SizeHeader,
    ContentLengthHeader,
    CountHeader,
    Content
  }


  /// <summary>
  /// Members are numbered in ranges by kind: static and size fields from 1, counts from 100,
  /// lengths from 200 and content fields from 300.
  /// </summary>
  protected enum InternalFileParamType {
    NotUsed = -1,
    /////////////////////////
    // StaticHeader
    MagicNumber = 1,
    Version,
    Reserved,
    /////////////////////////
    // SizeHeader
    FileSize,
    HeaderSize,
    /////////////////////////
    // CountHeader
    EncCEKCount = 100,
    SGNCount,
    SignerCertCount,
    ////////////////////////
    // ContentLengthHeader
    ContentEncAlgoIdLen = 200,
    EncAlgoParamLen,
    EncContentDataLen,
    HashAlgoIdLen,
    EncContentDataHashLen,

    CEKEncAlgoIdLen,
    CEKEncAlgoParamLen,
    EncCEKLen,

    SGNAlgoIdLen,
    SGNDataLen,
    
    SignerCertDataLen,
    /////////////////////////
    // DataContentLength
    ContentEncAlgoId = 300,
    EncAlgoParam,
    EncContentData,
    HashAlgoId,
    EncContentDataHash,

    CEKEncAlgoId,
    CEKEncAlgoParam,
    EncCEK,

    SGNAlgoId,
    SGNData,

    SignerCert
  }


  /// <summary>
  /// PumpHeaderIntoDictionary assigns Fixed to the static fields and AutoCompute to the sizes and
  /// lengths. EncCEKCount gets Ready, while SGNCount and SignerCertCount get NotReady.
  /// </summary>
  protected enum Status {
    AutoCompute,
    NotReady,
    Ready,
    Fixed
  }

  /// <summary>
  /// Bundles a field type with the pipe stream that carries its bytes and the signal for the
  /// pending operation.
  /// </summary>
  protected sealed class AsyncData {
    /////////////////////////////////////////
    // Members
    private InternalFileParamType _type;
    private PipeStream _pipeStream;
    private ThreadSignal _result;

    /////////////////////////////////////////
    // Properties
    public InternalFileParamType Type {
      get {
        return this._type;
      }
    }

    public PipeStream PipeStream {
      get {
        return this._pipeStream;
      }
    }

    public ThreadSignal Result {
      get {
        return this._result;
      }
    }

    /////////////////////////////////////////
    // Methods

    internal AsyncData(
      InternalFileParamType type,
      PipeStream pipeStream,
      ThreadSignal result) {

      this._type = type;
      this._pipeStream = pipeStream;
      this._result = result;
    }
  }

  /// <summary>
  /// Dictionary.Add throws on a duplicate key, so PumpHeaderIntoDictionary can fill a given
  /// dictionary only once.
  /// </summary>
  protected Dictionary<InternalFileParamType, FileParamInfo> _paramInfo;

  /// <summary>
  /// The fixed entries tile bytes 0 to 33 without gaps: magic number 0-1, FileSize 2-5, Version
  /// 6-7, Reserved 8-9 and HeaderSize 10-13. The lengths and counts follow, ending with SGNCount at
  /// byte 33. The magic number and version offsets agree with the constants Plf uses when it reads
  /// the fixed header.
  /// </summary>
  protected void PumpHeaderIntoDictionary() {
    
    _paramInfo.Add(
      InternalFileParamType.MagicNumber,
      new FileParamInfo(
        InfoType.StaticHeader,
        0,
        0,
        2,
        Status.Fixed));

    // Insertion order does not affect lookups; the offsets alone fix the layout.
    _paramInfo.Add(
      InternalFileParamType.FileSize,
      new FileParamInfo(
        InfoType.SizeHeader,
        0,
        2,
        4,
        Status.AutoCompute));
 
    _paramInfo.Add(
      InternalFileParamType.Version,
      new FileParamInfo(
        InfoType.StaticHeader,
        0,
        6,
        2,
        Status.Fixed));

    _paramInfo.Add(
      InternalFileParamType.Reserved,
      new FileParamInfo(
        InfoType.StaticHeader,
        0,
        8,
        2,
        Status.Fixed));

    _paramInfo.Add(
      InternalFileParamType.HeaderSize,
      new FileParamInfo(
        InfoType.SizeHeader,
        0,
        10,
        4,
        Status.AutoCompute));

    _paramInfo.Add(
      InternalFileParamType.ContentEncAlgoIdLen,
      new FileParamInfo(
        InfoType.ContentLengthHeader,
        0,
        14,
        2,
        Status.AutoCompute));

    _paramInfo.Add(
      InternalFileParamType.EncAlgoParamLen,
      new FileParamInfo(
        InfoType.ContentLengthHeader,
        0,
        16,
        2,
        Status.AutoCompute));

    _paramInfo.Add(
      InternalFileParamType.EncContentDataLen,
      new FileParamInfo(
        InfoType.ContentLengthHeader,
        0,
        18,
        4,
        Status.AutoCompute));

    _paramInfo.Add(
      InternalFileParamType.HashAlgoIdLen,
      new FileParamInfo(
        InfoType.ContentLengthHeader,
        0,
        22,
        2,
        Status.AutoCompute));

    _paramInfo.Add(
      InternalFileParamType.EncContentDataHashLen,
      new FileParamInfo(
        InfoType.ContentLengthHeader,
        0,
        24,
        2,
        Status.AutoCompute));

    _paramInfo.Add(
      InternalFileParamType.EncCEKCount,
      new FileParamInfo(
        InfoType.CountHeader,
        0,
        26,
        1,
        Status.Ready));

    _paramInfo.Add(
      InternalFileParamType.CEKEncAlgoIdLen,
      new FileParamInfo(
        InfoType.ContentLengthHeader,
        0,
        27,
        2,
        Status.AutoCompute));

    _paramInfo.Add(
      InternalFileParamType.CEKEncAlgoParamLen,
      new FileParamInfo(
        InfoType.ContentLengthHeader,
        0,
        29,
        2,
        Status.AutoCompute));

    _paramInfo.Add(
      InternalFileParamType.EncCEKLen,
      new FileParamInfo(
        InfoType.ContentLengthHeader,
        0,
        31,
        2,
        Status.AutoCompute));

    // The value of this entry decides where the fields after it go, in
    // UpdateVariableOffsetWhichDependsOnSGNCount.
    _paramInfo.Add(
      InternalFileParamType.SGNCount,
      new FileParamInfo(
        InfoType.CountHeader,
        0,
        33,
        1,
        Status.NotReady));

    // See UpdateVariableOffsetWhichDependsOnSGNCount for default
    // values for these "to-be-determined" parameters.
    _paramInfo.Add(
      InternalFileParamType.SGNAlgoIdLen,
      new FileParamInfo(
        InfoType.ContentLengthHeader,
        0,
        0,
        0,
        Status.AutoCompute));
    
    _paramInfo.Add(
      InternalFileParamType.SGNDataLen,
      new FileParamInfo(
        InfoType.ContentLengthHeader,
        0,
        0,
        0,
        Status.AutoCompute));

    // Offset and length stay 0 until the SGNCount update runs.
    _paramInfo.Add(
      InternalFileParamType.SignerCertCount,
      new FileParamInfo(
        InfoType.CountHeader,
        0,
        0,
        0,
        Status.NotReady));

        _paramInfo.Add(
      InternalFileParamType.SignerCertDataLen,
      new FileParamInfo(
        InfoType.ContentLengthHeader,
        0,
        0,
        0,
        Status.AutoCompute));

    // ContentLengthHeader offset will be updated in
    // UpdateVariableOffsetWhichDependsOnSGNCount.
    // SignerCertDataLen offset will be updated with 
    // SignerCertCount data.
  }
  

  /// <summary>
  /// Sums the byte lengths of all non-content entries, so entries still at length 0 add nothing.
  /// For example, the fixed entries alone give 34. With SGNCount 1 the total becomes 39, and with
  /// SignerCertCount 1 as well it becomes 41.
  /// </summary>
  protected Int32 ComputeHeaderSize() {

    Int32 headerSize = 0;

    foreach(FileParamInfo d in this._paramInfo.Values) {
      if (d.Type!=InfoType.Content) {
        headerSize += d.Count;
      }
    }

    return headerSize;
  }
  

  /// <summary>
  /// If SGNCount is 1, the two signature lengths take bytes 34-35 and 36-37, and SignerCertCount
  /// takes byte 38. For any other value, including 0, the signature lengths stay at offset 0 with
  /// length 0, and SignerCertCount moves up to byte 34.
  /// </summary>
  protected void UpdateVariableOffsetWhichDependsOnSGNCount() {
    
    if (_paramInfo[InternalFileParamType.SGNCount].Value==1) {
      _paramInfo[InternalFileParamType.SGNAlgoIdLen].Offset = 34;
      _paramInfo[InternalFileParamType.SGNAlgoIdLen].Count = 2;

      _paramInfo[InternalFileParamType.SGNDataLen].Offset = 36;
      _paramInfo[InternalFileParamType.SGNDataLen].Count = 2;

      _paramInfo[InternalFileParamType.SignerCertCount].Offset = 38;
      _paramInfo[InternalFileParamType.SignerCertCount].Count = 1;
    }
    else {
      _paramInfo[InternalFileParamType.SignerCertCount].Offset = 34;
      _paramInfo[InternalFileParamType.SignerCertCount].Count = 1;
    }
  }

  /// <summary>
  /// Places SignerCertDataLen directly after SignerCertCount, so this must run after the SGNCount
  /// update has positioned SignerCertCount. With SGNCount 1 this gives offset 38+1=39. Otherwise it
  /// gives 34+1=35. Without the earlier update the result would be 0+0=0. For SignerCertCount
  /// values other than 1 the entry is left unchanged.
  /// </summary>
  protected void UpdateVariableOffsetWhichDependsOnSignerCertCount() {
    
    if (_paramInfo[InternalFileParamType.SignerCertCount].Value==1) {
      _paramInfo[InternalFileParamType.SignerCertDataLen].Offset
        = _paramInfo[InternalFileParamType.SignerCertCount].Offset
        + _paramInfo[InternalFileParamType.SignerCertCount].Count;

      _paramInfo[InternalFileParamType.SignerCertDataLen].Count = 2;
    }
  }


  /// <summary>
  /// The dictionary indexer throws KeyNotFoundException for a type that has no entry.
  /// </summary>
  protected Boolean IsHeader(InternalFileParamType type) {

    return (_paramInfo[type].Type != InfoType.Content);
  }
  
  
  /// <summary>
  /// Signature fields are reported unavailable when SGNCount is 0, and signer-certificate fields
  /// when SignerCertCount is 0. Any other count, including values above 1, counts as available.
  /// </summary>
  protected Boolean Available(InternalFileParamType type) {
    if (
        type == InternalFileParamType.SGNAlgoIdLen ||
        type == InternalFileParamType.SGNDataLen ||
        type == InternalFileParamType.SGNAlgoId ||
        type == InternalFileParamType.SGNData    ) {
      if (this._paramInfo[InternalFileParamType.SGNCount].Value==0) {
        return false;
      }
    }
    if (
        type == InternalFileParamType.SignerCertDataLen ||
        type == InternalFileParamType.SignerCert   ) {
      if (this._paramInfo[InternalFileParamType.SignerCertCount].Value==0) {
        return false;
      }
    }

    return true;
  }


  /// <summary>
  /// Enum.ToObject does not check that the number is a defined member, so an undefined value passes
  /// through as is.
  /// </summary>
  protected static TEnum ParseEnum<TEnum>(Int32 enumValue) {
    return (TEnum)Enum.ToObject(typeof(TEnum),enumValue);
  }


  /// <summary>
  /// A linear search of SupportedParams, which each subclass provides.
  /// </summary>
  protected void ValidateFileParamTypeValid(PlfParam indicatedType) {
    
    foreach (PlfParam type in this.SupportedParams) {
      if (type==indicatedType) {
        return;
      }
    }

    throw new InvalidEnumArgumentException(
      String.Format("{0} value not supported!!!", typeof(PlfParam)),
      (Int32)indicatedType,
      typeof(PlfParam));
  }


  /// <summary>
  /// Throws for the signature or signer-certificate fields whose governing count is 0, as decided
  /// by Available.
  /// </summary>
  protected void ValidateAvailability(InternalFileParamType type) {  
    if (!Available(type)) {
      throw new ArgumentException("Data not available because the corresponding count equals 0!!!");
    }
  }

  /// <summary>
  /// Rejects any field whose kind is not Content, matching the rule that asynchronous calls handle
  /// only non-header fields.
  /// </summary>
  protected void ValidateNotHeader(InternalFileParamType internalType) {

    if (IsHeader(internalType)) {
      throw new ArgumentException(
        "Headers cannot be read/written asynchronously!!!");
    }
  }

  /// <summary>
  /// Only index 0 is accepted; any other value throws.
  /// </summary>
  protected void ValidateIndexValid(Int32 index) {

    if (index!=0) {
      throw new ArgumentOutOfRangeException("Index out of range!!!");
    }
  }

  /// <summary>
  /// Throws InvalidOperationException when the caller reports the operation as cancelled.
  /// </summary>
  protected static void ValidateNoCancellation(Boolean operationCancelled) {

    if (operationCancelled) {
      throw new InvalidOperationException(
        "Asynchronous operation cancelled!!!");
    }
  }
}
}
