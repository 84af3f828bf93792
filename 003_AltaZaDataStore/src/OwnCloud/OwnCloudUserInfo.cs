/*
 * Describes one server account as read from the administrator's user listing: its name, groups and
 * quota, with ToString printing one line per field and per group.
 */
using System.Collections.Generic;
using System.Text;

namespace AltaZa.DataStore.OwnCloud
{
    public class OwnCloudUserInfo
    {
        public string UserName { get; internal set; }
        
        public IEnumerable<string> UserGroup { get; internal set; }
        
        /// <summary>
        /// A value of -1 means the server default quota, long.MaxValue an unlimited one.
        /// </summary>
        public long QuotaInBytes { get; internal set; }

        public override string ToString()
        {
            var str = new StringBuilder();

            str.AppendLine("UserName: " + UserName);
            // UserGroup must be set before ToString is called, since a null sequence makes this
            // loop throw.
            foreach (var userGroup in UserGroup)
            {
                str.AppendLine("UserGroup: " + userGroup);
            }
            str.AppendLine("QuotaInBytes: " + QuotaInBytes);

            return str.ToString();
        }
    }
}
