/*
 * Offers static encipher and decipher methods that route text through one shared instance of the
 * base protector, defaulting to user mode. The class itself supplies only the entropy bytes.
 */
#region USING

using System.Security.Cryptography;
using brareria;

#endregion

namespace rallavio.utils
{
	public class crypto : cCryptoProtector
	{
		private static crypto _instance = new crypto();

		private static byte[] _arbtEntropy = new byte[] { 0, 0, 0, 0, 0, 0, 0 };

		public static string encipher(string sText_, cCryptoProtector.Mode mode_ = Mode.User)
		{
			return _instance.protect(sText_, mode_);
		}

		public static string decipher(string sText_, cCryptoProtector.Mode mode_ = Mode.User)
		{
			return _instance.unprotect(sText_, mode_);
		}

		/// <summary>
		/// The base protector reads this value when it protects or unprotects text.
		/// </summary>
		protected override byte[] Entropy
		{
			get
			{
				return _arbtEntropy;
			}
		}
	}
}
