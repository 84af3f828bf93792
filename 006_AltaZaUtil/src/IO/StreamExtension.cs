using System.IO;

namespace AltaZa.Util.IO
{
    /// <summary>
    /// Copy helpers for streams that may not support Length, Position or Seek. Neither stream is
    /// closed.
    /// </summary>
    public static class StreamExtension
    {
        private const int BufferSize = 8192;

        /// <summary>
        /// Copies from the current position of source to its end into destination.
        /// </summary>
        public static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[BufferSize];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// Reads from the current position to the end of the stream.
        /// </summary>
        public static byte[] ToByteArray(this Stream source)
        {
            using (var result = new MemoryStream())
            {
                CopyTo(source, result);
                return result.ToArray();
            }
        }
    }
}
