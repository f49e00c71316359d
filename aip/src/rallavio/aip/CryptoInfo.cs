/*
 * Holds one RSA key pair plus AES keys and IVs, and exchanges the RSA parts as XML. generate fills
 * every RSA parameter from a new provider, while the PublicKey and PrivateKey properties write
 * their parts as hex attributes of "public" and "private" elements. Their setters parse those
 * attributes back into the same shared parameter struct. The two setters fill separate fields, so
 * restoring a full key takes both.
 */
using System;
using System.Xml.Linq;
using System.Security.Cryptography;

namespace rallavio.aip
{
    public class CryptoInfo
    {
        /// <summary>
        /// Filled either by generate or by the two XML setters, which each overwrite only their own
        /// fields.
        /// </summary>
        RSAParameters _rsaParams;
        public byte[] AESKeyIn { get; set; }
        public byte[] AESivIn { get; set; }
        public byte[] AESKeyOut { get; set; }
        public byte[] AESivOut { get; set; }

        public XElement PublicKey
        {
            get
            {
                return new XElement("public"
                  , new XAttribute("e", _rsaParams.Exponent.toHex())
                  , new XAttribute("m", _rsaParams.Modulus.toHex())
                );
            }
            set
            {
                if (value == null) throw new ArgumentNullException("PublicKey");
                if (value.Name != "public") throw new ArgumentException("Некорректный xml", "PublicKey");
                try
                {
                    // A missing or empty attribute becomes "" through the default, which fromHex
                    // turns into an empty array rather than an error.
                    _rsaParams.Exponent = value.attrValue("e", "").fromHex();
                    _rsaParams.Modulus = value.attrValue("m", "").fromHex();
                }
                catch (Exception ex)
                {
                    // A parse failure, such as odd-length or non-hex text, surfaces as an
                    // ArgumentException that keeps the cause as its inner exception.
                    throw new ArgumentException("Некорректный xml", "PublicKey", ex);
                }
            }
        }


        public XElement PrivateKey
        {
            get
            {
                return new XElement("private"
                  , new XAttribute("d", _rsaParams.D.toHex())
                  , new XAttribute("dp", _rsaParams.DP.toHex())
                  , new XAttribute("dq", _rsaParams.DQ.toHex())
                  , new XAttribute("iq", _rsaParams.InverseQ.toHex())
                  , new XAttribute("p", _rsaParams.P.toHex())
                  , new XAttribute("q", _rsaParams.Q.toHex())
                );
            }
            set
            {
                if (value == null) throw new ArgumentNullException("PrivateKey");
                if (value.Name != "private") throw new ArgumentException("Некорректный xml", "PrivateKey");
                // Parts are assigned one by one, so if a later attribute fails to parse, the
                // earlier parts keep their new values.
                try
                {
                    _rsaParams.D = value.attrValue("d", "").fromHex();
                    _rsaParams.DP = value.attrValue("dp", "").fromHex();
                    _rsaParams.DQ = value.attrValue("dq", "").fromHex();
                    _rsaParams.InverseQ = value.attrValue("iq", "").fromHex();
                    _rsaParams.P = value.attrValue("p", "").fromHex();
                    _rsaParams.Q = value.attrValue("q", "").fromHex();
                }
                catch (Exception ex)
                {
                    throw new ArgumentException("Некорректный xml", "PrivateKey", ex);
                }
            }
        }


        public void generate()
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // Passing true also exports the private parts that the PrivateKey getter writes
                // out. The provider is disposed right after export, so only the exported
                // parameters remain.
                _rsaParams = rsa.ExportParameters(true);
            }
        }
    }
}
