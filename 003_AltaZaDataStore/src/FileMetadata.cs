/*
 * Holds the metadata of one stored file, where each field starts at a sentinel that means "not
 * known": an empty string, DateTime.MinValue, -1 or ResourceType.Unknown. Each Available property
 * tests its field against that sentinel. ToString prints only the fields that pass, one per line.
 */
using System;
using System.Linq;
using System.Text;

namespace AltaZa.DataStore {
    public class FileMetadata {
        public FileMetadata() {
            FileId = string.Empty;
            Name = string.Empty;
            ServerSideModificationDateInLocalTime = DateTime.MinValue;
            ClientSideCreationDateInLocalTime = DateTime.MinValue;
            ClientSideModificationDateInLocalTime = DateTime.MinValue;
            ContentType = string.Empty;
            // -1 marks an unknown size, so a real empty file (size 0) still counts as available.
            SizeInBytes = -1;
            Type = ResourceType.Unknown;
        }

        public string FileId { get; set; }

        public string Name { get; set; }

        public DateTime ServerSideModificationDateInLocalTime { get; set; }

        public DateTime ClientSideCreationDateInLocalTime { get; set; }

        public DateTime ClientSideModificationDateInLocalTime { get; set; }

        public string ContentType { get; set; }

        public long SizeInBytes { get; set; }

        public ResourceType Type { get; set; }

        public bool FileIdAvailable {
            // A null id also reads as unavailable, even though the constructor sets an empty
            // string.
            get { return !string.IsNullOrEmpty(FileId); }
        }

        public bool NameAvailable {
            get { return !string.IsNullOrEmpty(Name); }
        }

        public bool ServerSideModificationDateInLocalTimeAvailable {
            // A real timestamp equal to DateTime.MinValue cannot be told apart from "not set" and
            // reads as unavailable.
            get { return ServerSideModificationDateInLocalTime != DateTime.MinValue; }
        }

        public bool ClientSideCreationDateInLocalTimeAvailable {
            get { return ClientSideCreationDateInLocalTime != DateTime.MinValue; }
        }

        public bool ClientSideModificationDateInLocalTimeAvailable {
            get { return ClientSideModificationDateInLocalTime != DateTime.MinValue; }
        }

        public bool ContentTypeAvailable {
            get { return !string.IsNullOrEmpty(ContentType); }
        }

        public bool SizeInBytesAvailable {
            // Only -1 counts as unknown; any other negative value is reported as available.
            get { return (SizeInBytes != -1); }
        }

        public bool TypeAvailable {
            get { return (Type != ResourceType.Unknown); }
        }

        public override string ToString() {
            StringBuilder output = new StringBuilder();
            if (FileIdAvailable) {
                output.AppendLine("FileId: " + FileId);
            }
            if (NameAvailable) {
                output.AppendLine("Name: " + Name);
            }
            if (ServerSideModificationDateInLocalTimeAvailable) {
                output.AppendLine("Server Side Modification Date (in local time): " + ServerSideModificationDateInLocalTime);
            }
            if (ClientSideCreationDateInLocalTimeAvailable) {
                output.AppendLine("Client Side Creation Date (in local time): " + ClientSideCreationDateInLocalTime);
            }
            if (ClientSideModificationDateInLocalTimeAvailable) {
                output.AppendLine("Client Side Modification Date (in local time): " + ClientSideModificationDateInLocalTime);
            }
            if (ContentTypeAvailable) {
                output.AppendLine("ContentType: " + ContentType);
            }
            if (SizeInBytesAvailable) {
                output.AppendLine("Size (in bytes): " + SizeInBytes);
            }
            if (TypeAvailable) {
                // Append rather than AppendLine, so the text has no trailing newline when Type is
                // known; without a Type, the last printed line keeps its newline.
                output.Append("Type: " + Type);
            }
            // Gives an empty string when no field is available.
            return output.ToString();
        }
    }
}
