namespace AltaZa.Util.Web.Mime
{
    /// <summary>
    /// A multipart part whose text content is written with its header.
    /// </summary>
    public class TextualMimeComponent
    {
        public string ContentDisposition { get; set; }

        public string Content { get; set; }
    }
}
