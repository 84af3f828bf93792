/*
 * Pairs a file id with the change made to it; ToString prints both.
 */
namespace AltaZa.DataStore
{
    public class ChangeInfo
    {
        public string FileId { get; internal set; }
        public ChangeMade ChangesMade { get; internal set; }

        public override string ToString()
        {
            return "FileId: " + FileId + " Change: " + ChangesMade;
        }
    }
}
