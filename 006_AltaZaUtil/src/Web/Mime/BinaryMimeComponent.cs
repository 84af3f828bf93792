namespace AltaZa.Util.Web.Mime
{
    /// <summary>
    /// A multipart part of which only the header is written; the caller writes the bytes to the
    /// output stream itself.
    /// </summary>
    public class BinaryMimeComponent
    {
        public string ContentDisposition { get; set; }

        public string ContentType { get; set; }
    }
}
