using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AvSrvEngine.Util
{
    public class Crypto
    {
        private const string SharedSecret = "<SHARED_SECRET_PLACEHOLDER>";

        public static byte[] SharedSecretBArr
        {
            get
            {
                return Encoding.ASCII.GetBytes(SharedSecret);
            }

        }

        private readonly byte _key;

        public Crypto(int key)
        { 
            // A key of 0 gives a zero XOR byte, so Xor returns the text unchanged.
            if (key == 0)
            {
                _key = 0;
                return;
            }

            // The byte key is 33 plus the decimal digit sum of key. For example, 1234 gives
            // 33+4+3+2+1 = 43. For non-negative ints the sum stays below 128, so XORed ASCII stays
            // ASCII.
            _key = 33;
            while (key / 10 != 0)
            {
                _key += (byte)(key % 10);
                key /= 10;
            }
            _key += (byte)key;
        }

        public string Xor(string text)
        {
            // Non-ASCII characters become '?' before the XOR, so only ASCII text round-trips when
            // Xor is applied twice with the same key.
            var bytes = Encoding.ASCII.GetBytes(text);
            for (var i = 0; i < bytes.Length; i++)
                bytes[i] ^= _key;
            return Encoding.ASCII.GetString(bytes);
        }

        public static readonly byte[] Salt = Encoding.ASCII.GetBytes("<SALT_PLACEHOLDER>");

        public static Rfc2898DeriveBytes RfcKey
        {
            // A new instance on each call makes GetBytes start from the beginning of the derived
            // stream, so every caller gets the same key bytes.
            get {return new Rfc2898DeriveBytes(SharedSecret, Salt);}
        }

        public static byte[] RfcKeyBytes(Rfc2898DeriveBytes key, RijndaelManaged alg)
        {
            // Derives as many bytes as the algorithm's key size, for example 32 bytes for
            // Rijndael's default 256-bit key.
            return key.GetBytes(alg.KeySize/8); 
        }
        
        public static DESCryptoServiceProvider DesCryptoServiceProvider
        { 
            get
            {
                return new DESCryptoServiceProvider
                    {
                        Key = Encoding.ASCII.GetBytes("<DESKEY>"), 
                        IV = Encoding.ASCII.GetBytes("<DES_IV>")
                    };
            }
        }

        public static string EncryptStringAes(string plainText)
        { 
            // Null or empty input throws, unlike DecryptStringAes, which returns empty for most
            // bad input.
            if (string.IsNullOrEmpty(plainText))
                throw new ArgumentNullException("plainText");
            
            RijndaelManaged alg = null;

            try
            {
                var key = RfcKey;
                alg = new RijndaelManaged();
                // Only the key is set; the IV keeps the random value generated by the new
                // RijndaelManaged.
                alg.Key = RfcKeyBytes(key, alg);
 
                ICryptoTransform encryptor = alg.CreateEncryptor(alg.Key, alg.IV);
 
                using (var msEncrypt = new MemoryStream())
                {
                    // Writes a length prefix so the decryptor can find the IV. A 16-byte IV gives
                    // 4 length bytes followed by the 16 IV bytes.
                    msEncrypt.Write(BitConverter.GetBytes(alg.IV.Length), 0, 4);
                    msEncrypt.Write(alg.IV, 0, alg.IV.Length);
                    // Disposing the writer and the CryptoStream flushes the final padded block
                    // before ToArray reads the buffer.
                    using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (var swEncrypt = new StreamWriter(csEncrypt))
                        {
                            swEncrypt.Write(plainText);
                        }
                    }
 
                    return Convert.ToBase64String(msEncrypt.ToArray());
                }
            }
            finally
            {
                // Clear the RijndaelManaged object.
                if (alg != null)
                    alg.Clear();
            }
        }
        
        public static string DecryptStringAes(string cipherText)
        { 
            // This throw happens before the try block, so it still reaches the caller.
            if (string.IsNullOrEmpty(cipherText))
                throw new ArgumentNullException("cipherText");
 
            RijndaelManaged alg = null;
 
            try
            {
                // Derive the key, given the password.
                var key = RfcKey;
 
                // Decode the Base 64 string.
                var buffer = Convert.FromBase64String(cipherText);
 
                using (var msDecrypt = new MemoryStream(buffer))
                {
                    // Create or get a (symmetric) algorithm to perform the decryption.
                    alg = new RijndaelManaged();
                    alg.Key = RfcKeyBytes(key, alg);
                    // Reading the IV advances the stream, so the CryptoStream starts exactly at
                    // the ciphertext.
                    alg.IV = ReadByteArray(msDecrypt);
 
                    // Create a decryptor to perform the stream transform.
                    ICryptoTransform decryptor = alg.CreateDecryptor(alg.Key, alg.IV);
 
                    // Read the decrypted bytes from the decrypting stream
                    // and place them in a string.
                    using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (var srDecrypt = new StreamReader(csDecrypt))
                        {
                            return srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A wrong key, bad padding, truncated data or invalid Base64 all end up here as an
                // empty string.
                return string.Empty;
            }
            finally
            {
                // Clear the RijndaelManaged object.
                if (alg != null)
                    alg.Clear();
            }
        }
        
 
        // Because the initialization vector (IV) is generated randomly, it must be sent together with the encrypted data.
        // It is stored at the start of the stream, preceded by its length.
        private static byte[] ReadByteArray(Stream s)
        {
            // The prefix is read with BitConverter in the same byte order it was written in. A
            // short read throws; so does a negative length, when the array is created.
            var rawLength = new byte[sizeof(int)];
            if (s.Read(rawLength, 0, rawLength.Length) != rawLength.Length)
            {
                throw new SystemException("Stream did not contain properly formatted byte array");
            }
 
            var buffer = new byte[BitConverter.ToInt32(rawLength, 0)];
            if (s.Read(buffer, 0, buffer.Length) != buffer.Length)
            {
                throw new SystemException("Did not read byte array properly");
            }
 
            return buffer;
        }
    } 
}
