using System.Security.Cryptography;
using System.Globalization;
using System.Text;

namespace MelbeMex.Sys.Encryption
{
    /// <summary>
    /// Provides methods and structures to protect a program from malicious change.
    /// </summary>
    /// <remarks>
    /// The concepts used by a program, in its initial testing phase are;
    /// 
    /// NOTE: Program versions - allowing sections of a program to be individually 'turned off' using publickey/private key implementation.
    /// This process makes the most sense when only one section of a program is altered to break some logic
    /// Allow versions mix 'n' match. The RSA class in C# only works with byte array data - with a restriction on 256 bytes. 
    /// If you do more than 32 functionality checks, then run it two or three times, until 192 bytes have been collected. 
    /// Give the two or three byte arrays to an implementation of an IMaliciousChangeDetected interface
    /// This technique also has a deterministic aspect allowing the developer to run many implementations.
    /// </remarks>
    public class MaliciousChangeProtection
    {
        /// <summary>
        /// Created on first use and shared by every call. It holds only the public key, so it can
        /// verify signatures but cannot make them.
        /// </summary>
        static RSACryptoServiceProvider _rsa;

        const string _rsaPublicKey = "<RSAKeyValue><Modulus>rKNzHA7tD3E5j+oduLRalrKJQJCgpkm7J39VjyqEVzS81KmNxirwHW4t6HPozQvKkZyNnEffSgdp/22RPoDjLMp+hvbAgEIyTnUImFGYoaxj33GSWZWhFoqCcHT3Rcby8GiSaGvOCJAEc9MkExNFFet8jjxzRk9MsMSGZeOTWJM=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// The class is used only through its static members.
        /// </summary>
        private MaliciousChangeProtection()
        {
        }

        static RSACryptoServiceProvider RSA
        {
            get
            {
                // The null check is repeated inside the lock so that threads arriving together
                // load the key only once.
                if (_rsa == null)
                {
                    lock (typeof(MaliciousChangeProtection))
                    {
                        if (_rsa == null)
                        {
                            _rsa = new RSACryptoServiceProvider();
                            // The XML carries only Modulus and Exponent, so this instance has no
                            // private key.
                            _rsa.FromXmlString(_rsaPublicKey);
                        }
                    }
                }

                return _rsa;
            }
        }

        /// <summary>
        /// Compares the provided text.
        /// </summary>
        /// <param name="text">The text to compare.</param>
        /// <param name="MD5Hash">The hash that was encrypted with the private key.</param>
        /// <returns>Returns boolean indicating compare is valid.</returns>
        /// <remarks>In order to decrypt the data a 2048 bit encrypted byte array must be provided.</remarks>
        public static bool IsUnchanged(string text, string MD5Hash)
        {
			// The text is hashed as UTF-16 bytes (Encoding.Unicode), so the signature must have
			// been made over that same encoding. The second argument is hex text and is turned
			// into bytes first.
			return IsUnchanged(System.Text.Encoding.Unicode.GetBytes(text), GetMD5Bytes(MD5Hash));
		}

		/// <summary>
		/// Reads two hex characters per byte, so "0aFF" gives { 0x0A, 0xFF }. A trailing odd
		/// character is ignored, and a pair that is not hex throws FormatException.
		/// </summary>
		private static byte[] GetMD5Bytes(string md5Hash)
		{
			byte[] bhash = new byte[md5Hash.Length / 2];
			for (int i = 0; i < bhash.Length; i++)
			{
				bhash[i] = byte.Parse(md5Hash.Substring(i * 2, 2), NumberStyles.HexNumber);
			}
			return bhash;
		}

        /// <summary>
        /// Compares the provided text.
        /// </summary>
        /// <param name="data">The data to compare.</param>
        /// <param name="MD5Hash">The hash that was encrypted with the private key.</param>
        /// <returns>Returns boolean indicating compare is valid.</returns>
        /// <remarks>In order to decrypt the data a 2048 bit encrypted byte array must be provided.</remarks>
        public static bool IsUnchanged( byte [] data, byte [] MD5Hash)
        {
            // MD5Hash is used as the signature. It is checked against the MD5 digest of data, and
            // a mismatch returns false.
            return RSA.VerifyData(data, new MD5CryptoServiceProvider(), MD5Hash);
        }
    }
}
