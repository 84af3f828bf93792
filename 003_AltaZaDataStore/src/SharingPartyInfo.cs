/*
 * Names one party to share with, by sharing type and name. The setters are internal, so only this
 * assembly fills it.
 */
namespace AltaZa.DataStore {
    public class SharingPartyInfo {
        public SharingType SharingType { get; internal set; }

        public string SharingPartyName { get; internal set; }

        public override string ToString() {
            return "SharingType: " + SharingType + ", SharingPartyName: " + SharingPartyName + "";
        }
    }
}
