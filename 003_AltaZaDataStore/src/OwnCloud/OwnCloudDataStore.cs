using System;
using System.Net;
using AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7;
using AltaZa.DataStore.OwnCloud.AsOfVersion_5_0_6;

namespace AltaZa.DataStore.OwnCloud {
    /// <summary>
    /// Entry point that picks the 4.5.7 or 5.0.6 implementation from the reported server version
    /// string.
    /// </summary>
    public static class OwnCloudDataStore {
        /// <summary>
        /// Returns an authenticator for the specified owncloud endpoint and login info.
        /// </summary>
        /// <param name="uri"> The owncloud server root url. E.g. https://localhost:1443. </param>
        /// <param name="loginName"> The owncloud client account name. </param>
        /// <param name="loginPassword"> The owncloud client account password. </param>
        /// <returns></returns>
        /// <remarks>
        /// This method will query the specified owncloud server to retrieve the server version. Then
        /// based on the server version, this method will decide which authenticator and data store to use. Keep it in
        /// mind do not switch the owncloud server without also regenerating the authenticator using this method
        /// because the authenticator is version specific.
        /// </remarks>
        public static OwnCloudAuthenticator GetAuthenticator(string uri, string loginName, string loginPassword) {
            string serverVersion = ReadServerVersion(uri);
            // Only versions starting with "4.5." get the older implementation. Every other
            // version, including unknown ones, falls through to the 5.0.6 classes.
            return serverVersion.StartsWith("4.5.")
                       ? (OwnCloudAuthenticator)new OcAuthenticatorv4_5_7(uri, serverVersion, loginName, loginPassword)
                       : (OwnCloudAuthenticator)new OcAuthenticatorv5_0_6(uri, serverVersion, loginName, loginPassword);
        }

        /// <summary>
        /// Returns a data store based on the specified authenticator.
        /// </summary>
        /// <param name="authenticator"> The authenticator to be used by the newly created data store. </param>
        /// <returns></returns>
        public static DataStore GetDataStore(OwnCloudAuthenticator authenticator) {
            // Uses the version already stored on the authenticator, so no network call is made
            // here.
            return authenticator.ServerVersion.StartsWith("4.5.")
                       ? (DataStore)new OcDataStorev4_5_7(authenticator)
                       : new OcDataStorev5_0_6(authenticator);
        }

        public static IOwnCloudDataStoreAdministration GetDataStoreAdministration(OwnCloudAuthenticator authenticator) {
            return authenticator.ServerVersion.StartsWith("4.5.")
                       ? (IOwnCloudDataStoreAdministration)new OcDataStoreAdministrationv4_5_7(authenticator)
                       : new OcDataStoreAdministrationv5_0_6(authenticator);
        }

        public static IOwnCloudDataStoreAdministration GetDataStoreAdministration(string url) {
            string serverVersion = ReadServerVersion(url);
            return serverVersion.StartsWith("4.5.")
                       ? (IOwnCloudDataStoreAdministration)new OcDataStoreAdministrationv4_5_7(url)
                       : new OcDataStoreAdministrationv5_0_6(url);
        }

        /// <summary>
        /// There is no version check here; the 5.0.6 implementation is always returned.
        /// </summary>
        public static IOwnCloudDataStoreAdministratorAdministration GetDataStoreAdministratorAdministration(OwnCloudAuthenticator authenticator, string url) {
            return new OcDataStoreAdministratorAdministrationv5_0_6(authenticator, url);
        }

        public static string ReadServerVersion(string uri) {
            return ReadServerInfo(uri).ServerVersion;
        }

        private static OcReadServerInfoResponse ReadServerInfo(string uri) {
            // Temporarily restrict the security protocol to TLS 1.0, 1.1 and 1.2 while reading the server info, then
            // restore the previous process-wide setting.
            var netDefaultSecurityProtocol = ServicePointManager.SecurityProtocol;
            // This setting is process-wide, so other requests running at the same time also see
            // the restricted protocols until the finally block restores them.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;
            try {
                return new OcReadServerInfoRequest(uri).Send();
            } finally {
                ServicePointManager.SecurityProtocol = netDefaultSecurityProtocol;
            }
        }

        public static string ConvertFileOrFolderIdToDisplayableId(string fileOrFolderId) {
            return new OcFileOrFolderId(fileOrFolderId).Id;
        }
    }
}
