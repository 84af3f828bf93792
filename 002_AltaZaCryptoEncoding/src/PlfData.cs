/*
 * Carries the arguments of one PLF read or write step: a PlfParam type plus whichever of offset,
 * count, index, last-block flag, header value, content bytes or pipe the step needs. The
 * constructor is internal, so outside code gets instances only from the static factories. Each
 * factory sets its own subset of fields, and any field it leaves alone keeps its default of 0,
 * false or null. Every WithIndex variant calls its plain factory and then overwrites Index.
 */
using System;
using System.Text;

namespace AltaZa.Crypto.Encoding
{
    public class PlfData
    {
        #region attributes
        private PlfParam _paramType;

        private int _offset;

        private int _count;

        private int _index;

        private bool _isLastBlock;

        private int _headerValue;

        private byte[] _contentValue;

        /// <summary>
        /// Used as the data sink for reads or the data source for writes, depending on the factory.
        /// </summary>
        private PipeStream _pipeStream;

        #endregion attributes

        #region constructors

        /// <summary>
        /// Internal, so outside callers must use the factory methods.
        /// </summary>
        internal PlfData()
        {
        }

        #endregion constructors

        #region public properties

        public PlfParam ParamType
        {
            get { return _paramType; }
            
            internal set { _paramType = value; }
        }

        public int Offset
        {
            get { return _offset;}
            
            internal set { _offset = value; }
        }

        public int Count
        {
            get { return _count; }
            
            internal set { _count = value; }
        }

        public int Index
        {
            get { return _index; }
            
            internal set { _index = value; }
        }

        public bool IsLastBlock
        {
            get { return _isLastBlock; }
            
            internal set { _isLastBlock = value;}
        }

        public int HeaderValue
        {
            get { return _headerValue;}
            
            internal set { _headerValue = value; }
        }

        public byte[] ContentValue
        {
            get { return _contentValue;}
            
            internal set { _contentValue = value; }
        }

        internal PipeStream PipeStream
        {
            get { return _pipeStream; }
            
            set { _pipeStream = value; }
        }
        #endregion public properties
        
        #region Factory methods

        public static PlfData GetReadCompleteDataWithIndex(PlfParam type, int index)
        {
            PlfData output = PlfData.GetReadCompleteData(type);
            output.Index = index;
            return output;
        }

        /// <summary>
        /// Reads the whole value: Offset and Count are 0 and no pipe is attached.
        /// </summary>
        public static PlfData GetReadCompleteData(PlfParam type)
        {
            PlfData output = new PlfData();
            
            output.ParamType = type;
            output.Offset = 0;
            output.Count = 0;
            output.Index = 0;
            output.IsLastBlock = false;
            return output;
        }

        /// <summary>
        /// Same as the plain complete read, but the data goes into dataSink.
        /// </summary>
        public static PlfData GetReadCompleteData(PlfParam type, PipeStream dataSink)
        {
            PlfData output = new PlfData();
            
            output.ParamType = type;
            output.PipeStream = dataSink;
            output.Offset = 0;
            output.Count = 0;
            output.Index = 0;
            output.IsLastBlock = false;
            return output;
        }

        public static PlfData GetReadPartialDataWithIndex(PlfParam type, int offset, int count, int index)
        {
            PlfData output = PlfData.GetReadPartialData(type, offset, count);
            output.Index = index;
            return output;
        }
        
        /// <summary>
        /// Reads Count bytes starting at Offset; the caller owns the range.
        /// </summary>
        public static PlfData GetReadPartialData(PlfParam type, int offset, int count)
        {
            PlfData output = new PlfData();
            
            output.ParamType = type;
            output.Offset = offset;
            output.Count = count;
            output.Index = 0;
            output.IsLastBlock = false;
            return output;
        }

        public static PlfData GetWriteHeaderDataWithIndex(PlfParam type, int value, int index)
        {
            PlfData output = PlfData.GetWriteHeaderData(type, value);
            output.Index = index;
            return output;
        }

        /// <summary>
        /// Only HeaderValue and Index are set; Offset, Count and IsLastBlock keep their defaults.
        /// </summary>
        public static PlfData GetWriteHeaderData(PlfParam type, int value)
        {
            PlfData output = new PlfData();
            
            output.ParamType = type;
            output.HeaderValue = value;
            output.Index = 0;
            return output;
        }

        public static PlfData GetWriteCompleteContentDataWithIndex(PlfParam type, byte[] values, int index)
        {
            PlfData output = PlfData.GetWriteCompleteContentData(type, values);
            output.Index = index;
            return output;
        }

        /// <summary>
        /// The whole array is treated as one final block, so IsLastBlock is true; Count is not set
        /// and stays 0.
        /// </summary>
        public static PlfData GetWriteCompleteContentData(PlfParam type, byte[] values)
        {
            PlfData output = new PlfData();
            
            output.ParamType = type;
            output.ContentValue = values;
            output.Offset = 0;
            output.Index = 0;
            output.IsLastBlock = true;
            return output;
        }

        /// <summary>
        /// Content comes from the pipe; ContentValue stays null and IsLastBlock stays false.
        /// </summary>
        public static PlfData GetWriteCompleteContentData(PlfParam type, PipeStream dataSource)
        {
            PlfData output = new PlfData();
            
            output.ParamType = type;
            output.PipeStream = dataSource;
            output.Index = 0;
            return output;
        }

        public static PlfData GetWritePartialContentDataWithIndex(PlfParam type, byte[] values, int offset,
                                                      bool isLastBlock, int index)
        {
            PlfData output = PlfData.GetWritePartialContentData(type, values, offset, isLastBlock);
            output.Index = index;
            return output;
        }

        /// <summary>
        /// The caller decides whether this block is the last; Count is not set and stays 0.
        /// </summary>
        public static PlfData GetWritePartialContentData(PlfParam type, byte[] values, int offset,
                                                      bool isLastBlock)
        {
            PlfData output = new PlfData();
            
            output.ParamType = type;
            output.ContentValue = values;
            output.Offset = offset;
            output.IsLastBlock = isLastBlock;
            output.Index = 0;
            return output;
        }

        #endregion Factory methods
    }
}
