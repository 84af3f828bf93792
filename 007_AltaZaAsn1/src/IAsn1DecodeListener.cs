using System;

namespace AltaZa.Asn1
{
    /// <summary>
    /// Receives the elements of a BerDecoder.Decode run, on the thread that called Decode.
    /// </summary>
    public interface IAsn1DecodeListener
    {
        /// <summary>
        /// Called for each element in pre-order; returning false stops the decoding with no
        /// further call.
        /// </summary>
        bool OnElement(Asn1Element element);

        /// <summary>
        /// Called for a decoding error, or an exception thrown by OnElement; nothing follows it.
        /// </summary>
        void OnException(Exception e);

        /// <summary>
        /// Called once at the end of the input.
        /// </summary>
        void OnNoElement();
    }
}
