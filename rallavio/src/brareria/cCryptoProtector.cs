/*
 * Encrypts data either with Windows DPAPI, optionally layered under machine and user scope with
 * entropy that a subclass supplies, or with a key and IV derived from a password. The string
 * methods wrap the byte methods with UTF-8 and Base64. Cryptographic failures come back as empty
 * results rather than exceptions.
 */
using System;
using System.Text;
using System.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.IO;

namespace brareria {
  public abstract class cCryptoProtector {

    [Flags]    
    public enum Mode { User=1, Machine=2, Both=User|Machine }

    private static readonly byte[] PasswordSalt = Encoding.UTF8.GetBytes("SALT_PLACEHOLDER");

    /// <summary>
    /// Protect and unprotect must get the same bytes here, because DPAPI needs matching entropy to
    /// decrypt.
    /// </summary>
    protected abstract byte[] Entropy { get; }

    public string protect(string sText_, cCryptoProtector.Mode mode_=cCryptoProtector.Mode.User) {
      return Convert.ToBase64String(protect(Encoding.UTF8.GetBytes(sText_), mode_));
    }

    public string unprotect(string sText_, cCryptoProtector.Mode mode_=cCryptoProtector.Mode.User) {
      string retVal = null;

      try {
        // Any failure here, including malformed Base64, is swallowed and returns null.
        retVal = Encoding.UTF8.GetString(unprotect(Convert.FromBase64String(sText_), mode_));
      }
      catch { }

      return retVal;
    }

    public byte[] protect(byte[] arbtData_, cCryptoProtector.Mode mode_=cCryptoProtector.Mode.User) {
      byte[] retVal = null;
      try
      {
        // Machine scope is applied first and user scope wraps its output, so Both produces a
        // double-protected blob. A mode with neither flag returns null.
        if ( mode_.HasFlag(cCryptoProtector.Mode.Machine) )
        {
          retVal = ProtectedData.Protect(arbtData_, this.Entropy, DataProtectionScope.LocalMachine);
          arbtData_ = retVal;
        }

        if ( mode_.HasFlag(cCryptoProtector.Mode.User) )
        {
          retVal = ProtectedData.Protect(arbtData_, this.Entropy, DataProtectionScope.CurrentUser);
        }
      }
      catch(CryptographicException) {
        retVal = new byte[0];
      }

      return retVal;
    }

    public byte[] unprotect(byte[] arbtData_, cCryptoProtector.Mode mode_=cCryptoProtector.Mode.User) {
      byte[] retVal = null;
      try 
      {
        // Layers are removed in the reverse order of protect: user scope first, then machine scope
        // on its output.
        if ( mode_.HasFlag(cCryptoProtector.Mode.User) ) 
        {
          retVal = ProtectedData.Unprotect(arbtData_, this.Entropy, DataProtectionScope.CurrentUser);
          arbtData_ = retVal;
        }

        if ( mode_.HasFlag(cCryptoProtector.Mode.Machine) ) 
        {
          retVal = ProtectedData.Unprotect(arbtData_, this.Entropy, DataProtectionScope.LocalMachine);
        }
      }
      catch(CryptographicException) {
        retVal = new byte[0];
      }

      return retVal;
    }

    private static string getPlainText(SecureString sSecure_) {
      // The unmanaged copy is zeroed and freed in the finally block, even if the conversion
      // throws.
      IntPtr ptr = Marshal.SecureStringToGlobalAllocUnicode(sSecure_);
      try {
        return Marshal.PtrToStringUni(ptr);
      }
      finally {
        Marshal.ZeroFreeGlobalAllocUnicode(ptr);
      }
    }

    public static string encrypt(string sText_, SecureString sPassword_) {
      string retVal = null;

      byte[] arbtData = Encoding.UTF8.GetBytes(sText_);

      try
      {
        PasswordDeriveBytes passwordBytes = new PasswordDeriveBytes(getPlainText(sPassword_), PasswordSalt);
        Rijndael aes = Rijndael.Create();
        // The key (32 bytes) is drawn before the IV (16 bytes) from one derivation stream. Decrypt
        // must draw them in the same order to get the same pair.
        aes.Key = passwordBytes.GetBytes(256/8);
        aes.IV = passwordBytes.GetBytes(128/8);
        MemoryStream ms = new MemoryStream();
        CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write);
        cs.Write(arbtData, 0, arbtData.Length);
        // Closing the CryptoStream flushes the final padded block into the MemoryStream before it
        // is read.
        cs.Close();
        retVal = Convert.ToBase64String(ms.ToArray());
      }
      catch(CryptographicException) {
        retVal = "";
      }

      return retVal;
    }

    public static string decrypt(string sText_, SecureString sPassword_) {
      string retVal = null;

      // Malformed Base64 throws here, outside the try block. The catch below only turns
      // cryptographic failures, such as a wrong password or bad padding, into an empty string.
      byte[] arbtData = Convert.FromBase64String(sText_);
      
      try
      {
        PasswordDeriveBytes passwordBytes = new PasswordDeriveBytes(getPlainText(sPassword_), PasswordSalt);
        Rijndael aes = Rijndael.Create();
        aes.Key = passwordBytes.GetBytes(256/8);
        aes.IV = passwordBytes.GetBytes(128/8);
        MemoryStream ms = new MemoryStream();
        CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write);
        cs.Write(arbtData, 0, arbtData.Length);
        cs.Close();
        retVal = Encoding.UTF8.GetString(ms.ToArray());
      }
      catch(CryptographicException) {
        retVal = "";
      }

      return retVal;
    }
  }
}
