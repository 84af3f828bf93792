using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

using AltaZa.Asn1;

namespace AltaZa.Crypto.Encoding
{
	/// <summary>
	/// <c>IssuerAndSerialNo</c> is a <c>X509Certificate</c> object expressed
	/// in an asn.1 element.  This utility class allows you to construct
	/// an <c>IssuerAndSerialNo</c> base on an <c>X509Certificate</c> object
	/// or an asn.1 element that represents an <c>X509Certificate</c>.
	/// </summary>
	static class Pkcs7Util
	{
		/// <summary>
		/// Extracts the issuer and serial no from the given cert.
		/// </summary>
		/// <param name="cert">X509Certificate object.</param>
		/// <returns>Abstract Syntax Tree that represents an 
		/// IssuerAndSerialNo.
		/// The element type within this tree are of type
		/// AltaZa.Asn1.Asn1Sequence and AltaZa.Asn1.Asn1Integer.</returns>
		public static Asn1Element[] ToIssuerAndSerialNo(this X509Certificate cert)
		{
			// necessary to properly extract the IssuerAndSerialNo
			Asn1Element[] certElements = new BerDecoder().SynchronousDecode(cert.GetRawCertData());

			// A root path of "0/" treats the whole decoded certificate as the first top-level
			// element.
			return ToIssuerAndSerialNo(certElements, "0/");
		}

		/// <summary>
		/// Extracts the issuer and serial no from the given certificate.
		/// </summary>
		/// <param name="certElements">Abstract Syntax Tree representation
		/// of X509Certificate.</param>
		/// <param name="parentPath">Path of which the certificate is the root.</param>
		/// <returns>Detached Abstract Syntax Tree that represents an 
		/// IssuerAndSerialNo.
		/// The element type within this tree are of type
		/// AltaZa.Asn1.Asn1Sequence and AltaZa.Asn1.Asn1Integer.</returns>
		public static Asn1Element[] ToIssuerAndSerialNo(this Asn1Element[] certElements,
			string parentPath)
		{
			// The result is a flat list: an opening sequence marker, the issuer elements, the
			// serial number and a closing marker, in the order the IssuerAndSerialNo structure
			// requires.
			List<Asn1Element> result = new List<Asn1Element>();

			// A version 1 certificate has no [0] version field (constructed, so its markers carry
			// no value), and its serial number and issuer stand one index lower.
			int shift = certElements.Any(e => e.MatchPath(parentPath + "0/0") && e.Value == null) ? 0 : 1;

			// begin sequence, i.e. IssuerAndSerialNo
			result.Add(new Asn1Sequence(true));

			// get Issuer, i.e. X.501 Name, which is a sequence of sequence
			foreach (Asn1Element e in certElements)
			{
				// This matches by prefix, so every element under the issuer node is kept, nested
				// sequences included, in decoding order. A path such as "0/0/30" also begins with
				// "0/0/3", so keeping this prefix test relies on the tree having no sibling index
				// of 30 or more at that level.
				if (e.GetPathAsString().StartsWith(parentPath + "0/" + (3 - shift)))
				{
					result.Add(e);
				}
			}

			// get serial number, which is an integer
			foreach (Asn1Element e in certElements)
			{
				// Only the first element at exactly this path is taken; later duplicates are
				// ignored.
				if (e.MatchPath(parentPath + "0/" + (1 - shift)))
				{
					result.Add(e);
					// we're done in here
					break;
				}
			}

			// terminate sequence, i.e. IssuerAndSerialNo
			result.Add(new Asn1Sequence(false));

			return result.ToArray();
		}
	}
}
