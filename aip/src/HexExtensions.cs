/*
 * Converts byte arrays to uppercase hex text and back, and reads an XML attribute with a fallback
 * value; CryptoInfo uses these to store RSA key parts as hex attributes.
 */
using System;
using System.Text;
using System.Xml.Linq;

static class HexExtensions
{
    public static string toHex(this byte[] arbt_)
    {
        StringBuilder sb = new StringBuilder(arbt_.Length * 2);

        foreach (byte bt in arbt_)
            sb.AppendFormat("{0:X2}", bt);

        return sb.ToString();
    }
    public static byte[] fromHex(this string sHex_)
    {
        if (sHex_.Length % 2 == 1)
            throw new ArgumentException("Число HEX-цифр должно быть кратно двум", "sHex_");

        byte[] arbt = new byte[sHex_.Length / 2];
        
        for (int i = 0, n = sHex_.Length; i < n; i += 2)
        {
            arbt[i/2] = Convert.ToByte(sHex_.Substring(i, 2), 16);
        }

        return arbt;
    }

    public static string attrValue(this XElement xml_, XName attr_, string sDefault_)
    {
        XAttribute xattr = (xml_ == null) ? null : xml_.Attribute(attr_);
        // An empty attribute value counts as missing and yields the default, just like a null
        // element or an absent attribute.
        return ((xattr != null) && !String.IsNullOrEmpty(xattr.Value)) ? xattr.Value : sDefault_;
    }
}
