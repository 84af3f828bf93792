/*
 * Exception for one or more missing data store files, built from their ids, which are kept on the
 * exception and joined into a readable message.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Text;

namespace AltaZa.DataStore
{
    public class DataStoreFileNotFoundException : FileNotFoundException
    {
        public DataStoreFileNotFoundException(params string[] fileIds)
            : base(GetErrorMessage(fileIds))
        {
            NotFoundFileIds = fileIds;
        }

        public DataStoreFileNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Joins ids as a list: for a, b, c the loop appends a, then ", b", then " and c", giving
        /// "The following file does not exist - a, b and c"; a single id appears alone, and an
        /// empty array leaves only the prefix.
        /// </summary>
        private static string GetErrorMessage(string[] fileIds)
        {
            var ret = new StringBuilder();
            ret.Append("The following file does not exist - ");

            for (int count = 0; count < fileIds.Length; count++)
            {
                if (count != 0 && count != fileIds.Length - 1)
                {
                    ret.Append(", ");
                }

                if (count != 0 && count == fileIds.Length - 1)
                {
                    ret.Append(" and ");
                }

                ret.Append(fileIds[count]);
            }

            return ret.ToString();
        }

        public string[] NotFoundFileIds { get; set; }
    }
}
