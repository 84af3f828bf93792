/*
 * Writes bytes and fixed-width integers to a seekable stream, encoding multi-byte integers in the
 * byte order chosen at construction (big-endian by default), the mirror of EndianBinaryReader's
 * decoding. Each integer overload widens its value to UInt64 and asks GetBytes for exactly
 * sizeof(type) bytes. GetBytes dispatches to a big- or little-endian encoder, and the resulting
 * array goes to the BinaryWriter. Single bytes and byte arrays are written as they are. Overloads
 * taking an offset first seek from the stream start, so later writes without an offset continue
 * after the written value.
 */
using System;
using System.IO;
using System.Runtime.ExceptionServices;

namespace AltaZa.Crypto.Encoding
{
	internal sealed class EndianBinaryWriter
	{
		BinaryWriter _dataSink;
		Endian _streamEndian;

		internal EndianBinaryWriter(Stream dataSink)
			: this(dataSink, Endian.Big)
		{
		}

		internal EndianBinaryWriter(Stream dataSink, Endian streamEndian)
		{
			_dataSink = new BinaryWriter(dataSink);
			_streamEndian = streamEndian;
		}
	
		#region Write
		public void Write(byte value, long offset)
		{
			_dataSink.BaseStream.Seek(offset, SeekOrigin.Begin);
			Write(value);
		}
		public void Write(byte value)
		{
			_dataSink.Write(value);
		} 

		public void Write(byte[] value, long offset)
		{
			_dataSink.BaseStream.Seek(offset, SeekOrigin.Begin);
			Write(value);
		}
		/// <summary>
		/// The array is written raw, with no length prefix and no byte reordering.
		/// </summary>
		public void Write(byte[] value)
		{
			_dataSink.Write(value);
		} 

		public void Write(sbyte value, long offset)
		{
			_dataSink.BaseStream.Seek(offset, SeekOrigin.Begin);
			Write(value);
		}
		public void Write(sbyte value)
		{
			_dataSink.Write(value);
		} 

		public void Write(short value, long offset)
		{
			_dataSink.BaseStream.Seek(offset, SeekOrigin.Begin);
			Write(value);
		}
		public void Write(short value)
		{
			// Casting a negative short to UInt64 sign-extends it, but only the low two bytes are
			// encoded, so -2 is written as FF FE in big-endian order.
			byte[] bytes = GetBytes((UInt64)value, sizeof(short));
			_dataSink.Write(bytes);
		} 
		
		private byte[] GetBytes(UInt64 value, int byteCount)
		{
			byte[] bytes; 
			if (_streamEndian == Endian.Big)
			{   
				bytes = GetBytesInBigEndian(value, byteCount);
			}
			else
			{
				bytes = GetBytesInLittleEndian(value, byteCount);
			}

			return bytes;
		}

		private byte[] GetBytesInBigEndian(UInt64 value, int byteCount)
		{
			var bytes = new byte[byteCount];
			for (int i = byteCount; i > 0; i--)
			{
				// Takes the most significant byte first: 0x1234 with byteCount 2 gives bytes[0] =
				// 0x12 and bytes[1] = 0x34, and any bits above byteCount bytes are dropped by the
				// byte cast.
				bytes[byteCount - i] = (byte)(value >> (i * 8 - 8));
			}
			return bytes;
		}

		private byte[] GetBytesInLittleEndian(UInt64 value, int byteCount)
		{
			var bytes = new byte[byteCount];
			for (int i = 0; i < byteCount; i++)
			{
				// Least significant byte first, so 0x1234 with byteCount 2 becomes 34 12, the
				// order GetLittleEndianValue in the reader reassembles.
				bytes[i] = (byte)(value >> (i * 8));
			}
			return bytes;
		}

		public void Write(int value, long offset)
		{
			_dataSink.BaseStream.Seek(offset, SeekOrigin.Begin);
			Write(value);
		}
		public void Write(int value)
		{
			byte[] bytes = GetBytes((UInt64)value, sizeof(int));
			_dataSink.Write(bytes);
		} 

		public void Write(long value, long offset)
		{
			_dataSink.BaseStream.Seek(offset, SeekOrigin.Begin);
			Write(value);
		}
		public void Write(long value)
		{
			byte[] bytes = GetBytes((UInt64)value, sizeof(long));
			_dataSink.Write(bytes);
		} 

		public void Write(ushort value, long offset)
		{
			_dataSink.BaseStream.Seek(offset, SeekOrigin.Begin);
			Write(value);
		}
		public void Write(ushort value)
		{
			byte[] bytes = GetBytes((UInt64)value, sizeof(ushort));
			_dataSink.Write(bytes);
		} 

		public void Write(uint value, long offset)
		{
			_dataSink.BaseStream.Seek(offset, SeekOrigin.Begin);
			Write(value);
		}
		public void Write(uint value)
		{
			byte[] bytes = GetBytes((UInt64)value, sizeof(uint));
			_dataSink.Write(bytes);
		} 

		public void Write(ulong value, long offset)
		{
			_dataSink.BaseStream.Seek(offset, SeekOrigin.Begin);
			Write(value);
		}
		public void Write(ulong value)
		{
			byte[] bytes = GetBytes(value, sizeof(ulong));
			_dataSink.Write(bytes);
		} 

		#endregion
	}
}
