/*
 * Reads bytes and fixed-width integers from a seekable stream, decoding multi-byte integers in the
 * byte order chosen at construction (big-endian by default). Every integer read goes through
 * GetValue, which picks the big- or little-endian decoder. Both decoders pull an exact byte count
 * through ReadExactNoOfBytes and assemble it into a UInt64, which the public method then narrows
 * to its own type. Each overload taking an offset first seeks from the stream start, so later
 * reads without an offset continue right after that value.
 */
using System;
using System.IO;
using System.Runtime.ExceptionServices;

namespace AltaZa.Crypto.Encoding
{
	internal sealed class EndianBinaryReader
	{
		/// <summary>
		/// Wraps the caller's stream, so every seek and read here moves that stream's position too.
		/// </summary>
		BinaryReader _dataSource;
		Endian _streamEndian;

		internal EndianBinaryReader(Stream dataSource)
			: this(dataSource, Endian.Big)
		{
		}

		internal EndianBinaryReader(Stream dataSource, Endian streamEndian)
		{
			_dataSource = new BinaryReader(dataSource);
			_streamEndian = streamEndian;
		}

		#region Read
		public byte ReadByte(long offset)
		{
			_dataSource.BaseStream.Seek(offset, SeekOrigin.Begin);
			return ReadByte();
		}
		public byte ReadByte()
		{
			return _dataSource.ReadByte();
		}

		public byte[] ReadBytes(long offset, int count)
		{
			_dataSource.BaseStream.Seek(offset, SeekOrigin.Begin);
			return ReadBytes(count);
		}
		public byte[] ReadBytes(int count)
		{
			return ReadExactNoOfBytes(count);
		}

		/// <summary>
		/// BinaryReader.ReadBytes returns a shorter array near the end of the stream, and the
		/// length check turns that into an EndOfStreamException instead of silently truncated data.
		/// </summary>
		private byte[] ReadExactNoOfBytes(int byteCount)
		{
			byte[] readBytes =_dataSource.ReadBytes(byteCount);
			ValidateByteCount(readBytes.Length, byteCount);

			return readBytes;
		}

		private static void ValidateByteCount(int readCount, int desiredCount)
		{
			if (readCount != desiredCount)
			{
				throw new EndOfStreamException("Read byte count is less than desired byte count!!!");
			}
		}

		public sbyte ReadSByte(long offset)
		{
			_dataSource.BaseStream.Seek(offset, SeekOrigin.Begin);
			return ReadSByte();
		}
		public sbyte ReadSByte()
		{
			return _dataSource.ReadSByte();
		}

		public Int16 ReadInt16(long offset)
		{
			_dataSource.BaseStream.Seek(offset, SeekOrigin.Begin);
			return ReadInt16();
		}
		public Int16 ReadInt16()
		{
			// Only the low 16 bits of the assembled value are kept, so the big-endian bytes FF FE
			// give 0xFFFE, which becomes -2.
			return (Int16)GetValue(sizeof(Int16));
		}

		private UInt64 GetValue(int byteCount)
		{
			if (_streamEndian == Endian.Big)
			{   
				return GetBigEndianValue(byteCount);
			}
			else
			{
				return GetLittleEndianValue(byteCount);
			}
		}

		private UInt64 GetBigEndianValue(int byteCount)
		{
			byte[] bytes = ReadExactNoOfBytes(byteCount);
			UInt64 value = 0;
			// Shifts each byte by (i-1) bytes, most significant first: bytes 12 34 with byteCount
			// 2 give 0x12<<8 | 0x34 = 0x1234.
			for (Int32 i=byteCount; i>0; i--)
			{
				value |= (UInt64)bytes[byteCount-i] << (i*8 - 8);
			}
			return value;
		}

		private UInt64 GetLittleEndianValue(int byteCount)
		{
			byte[] bytes = ReadExactNoOfBytes(byteCount);
			UInt64 value = 0;
			for (Int32 i=0; i<byteCount; i++)
			{
				// Byte i lands at bit 8*i, so bytes 12 34 give 0x3412.
				value |= (UInt64)bytes[i] << (i*8);
			}
			return value;
		}

		public Int32 ReadInt32(long offset)
		{
			_dataSource.BaseStream.Seek(offset, SeekOrigin.Begin);
			return ReadInt32();
		}
		public Int32 ReadInt32()
		{
			return (Int32)GetValue(sizeof(Int32));
		}

		public Int64 ReadInt64(long offset)
		{
			_dataSource.BaseStream.Seek(offset, SeekOrigin.Begin);
			return ReadInt64();
		}
		public Int64 ReadInt64()
		{
			return (Int64)GetValue(sizeof(Int64));
		}

		public UInt16 ReadUInt16(long offset)
		{
			_dataSource.BaseStream.Seek(offset, SeekOrigin.Begin);
			return ReadUInt16();
		}
		public UInt16 ReadUInt16()
		{
			return (UInt16)GetValue(sizeof(UInt16));
		}

		public UInt32 ReadUInt32(long offset)
		{
			_dataSource.BaseStream.Seek(offset, SeekOrigin.Begin);
			return ReadUInt32();
		}
		public UInt32 ReadUInt32()
		{
			return (UInt32)GetValue(sizeof(UInt32));
		}
		#endregion
	}
}
