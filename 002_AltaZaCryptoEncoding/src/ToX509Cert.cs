/*
 * Delegate signature for a caller-supplied function that builds an X509Certificate from a stream.
 */
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace AltaZa.Crypto.Encoding
{
    public delegate X509Certificate ToX509Cert(Stream certStream);
}
