/*
 * Pairs a PLF parameter type with the complete bytes written for it in a single record.
 */
using AltaZa.Crypto.Encoding;

namespace AltaZa.Crypto.BusinessLogic
{
    internal class MetadataAndData
    {
        public MetadataAndData(PlfParam type, byte[] data)
        {
            this.type = type;
            this.data = data;
        }

        public PlfParam type;
        public byte[] data;
    }
}
