using System;
using System.IO;
using System.Text;

namespace AltaZa.Util.Web.Mime
{
    /// <summary>
    /// Writes a multipart/form-data body straight through to the output stream. Close writes the
    /// closing delimiter and closes the output.
    /// </summary>
    public class MimeWriter
    {
        private readonly string _boundary;
        private readonly Stream _output;
        private bool _firstPart = true;

        public MimeWriter(string boundary, Stream output)
        {
            _boundary = boundary;
            _output = output;
        }

        /// <summary>
        /// A unique boundary that needs no quoting in the Content-Type header.
        /// </summary>
        public static string GenerateBoundary()
        {
            return "----AltaZa" + Guid.NewGuid().ToString("N");
        }

        public void Write(TextualMimeComponent component)
        {
            WritePartHeader("Content-Disposition: " + component.ContentDisposition + "\r\n\r\n" + component.Content);
        }

        public void Write(BinaryMimeComponent component)
        {
            WritePartHeader("Content-Disposition: " + component.ContentDisposition + "\r\n"
                + "Content-Type: " + component.ContentType + "\r\n\r\n");
        }

        public void Close()
        {
            WriteText("\r\n--" + _boundary + "--\r\n");
            _output.Close();
        }

        private void WritePartHeader(string text)
        {
            // Every part but the first starts on a new line, so a binary part needs no trailing
            // line break from the caller.
            WriteText((_firstPart ? "--" : "\r\n--") + _boundary + "\r\n" + text);
            _firstPart = false;
        }

        private void WriteText(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            _output.Write(bytes, 0, bytes.Length);
            _output.Flush();
        }
    }
}
