/*
 * Encrypts strings with RSA and decrypts them with RSA or DES. Encryption turns UTF-8 text into
 * Base64 by encrypting it in key-sized chunks with PKCS#1 v1.5 padding. d and d2 reverse that by
 * splitting the Base64-decoded bytes into whole key-sized blocks, so text encrypted with a public
 * key is read back by the method holding the matching private key. Each RSA method falls back to a
 * built-in XML key when none is given and returns an empty string on empty input or any failure.
 * d3 decrypts Base64 DES ciphertext and, unlike the others, lets exceptions reach the caller.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SolmeRen.Core
{
    internal sealed class BnHelper
    {
        /// <summary>
        /// Built-in public key in RSA XML format, used by Encryption when the caller passes no key.
        /// </summary>
        private string getDefault1()
        {
            return "<RSA_PUBLIC_KEY_PLACEHOLDER>";
        }
        /// <summary>
        /// Built-in private key XML that d falls back to.
        /// </summary>
        private string getDefault2()
        {
            return "<RSA_PRIVATE_KEY_PLACEHOLDER>";
        }
        /// <summary>
        /// Built-in private key XML that d2 falls back to; d2 is otherwise the same as d.
        /// </summary>
        private string getDefault3()
        {
            return "<RSA_PRIVATE_KEY_2_PLACEHOLDER>";
        }

        /// <summary>
        /// Returns Base64 ciphertext, or an empty string when the input is empty, the key is
        /// whitespace only, or any step throws (bad key XML, crypto error), so callers cannot tell
        /// failure from empty input.
        /// </summary>
        public string Encryption(string rawInput, string publicKey = "")
        {
            // The default is chosen before the input check and outside the try, so only a null or
            // empty key gets it; a whitespace-only key is left as is and rejected below.
            if (string.IsNullOrEmpty(publicKey))
            {
                publicKey = getDefault1();
            }
            if (string.IsNullOrEmpty(rawInput))
            {
                return string.Empty;
            }
            try
            {
                if (!string.IsNullOrWhiteSpace(publicKey))
                {
                    using (var provider = new RSACryptoServiceProvider())
                    {
                        var inputBytes = Encoding.UTF8.GetBytes(rawInput);
                        provider.FromXmlString(publicKey);
                        // PKCS#1 v1.5 padding (fOAEP false) needs 11 bytes per block, so each
                        // chunk carries at most the modulus size minus 11: a 2048-bit key gives
                        // 256 - 11 = 245 bytes.
                        var bufferSize = (provider.KeySize / 8) - 11;
                        var buffer = new byte[bufferSize];
                        using (MemoryStream inputStream = new MemoryStream(inputBytes),
                            outputStream = new MemoryStream())
                        {
                            // Each chunk encrypts to a full modulus-sized block, e.g. 500 input
                            // bytes with a 2048-bit key become chunks of 245, 245 and 10 bytes and
                            // 3 × 256 = 768 ciphertext bytes, which is the block length d reads.
                            while (true)
                            {
                                var readSize = inputStream.Read(buffer, 0, bufferSize);
                                if (readSize <= 0)
                                {
                                    break;
                                }
                                // Copies the chunk into an exact-sized array because the last read
                                // can be shorter than the buffer, and otherwise the stale tail of
                                // the previous chunk would be encrypted too.
                                var temp = new byte[readSize];
                                Array.Copy(buffer, 0, temp, 0, readSize);
                                var encryptedBytes = provider.Encrypt(temp, false);
                                outputStream.Write(encryptedBytes, 0, encryptedBytes.Length);
                            }
                            return Convert.ToBase64String(outputStream.ToArray());
                        }
                    }
                }
                return string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Reverses Encryption with a private key: splits the decoded bytes into modulus-sized
        /// blocks, decrypts each with PKCS#1 v1.5 and decodes the joined bytes as UTF-8. Returns
        /// empty on empty input, a whitespace key, malformed Base64, a length that is not a whole
        /// number of blocks, or a wrong key.
        /// </summary>
        public string d(string encryptedInput, string privateKey = "")
        {
            try
            {
                if (string.IsNullOrEmpty(privateKey))
                {
                    privateKey = getDefault2();
                }
                if (string.IsNullOrEmpty(encryptedInput))
                {
                    return string.Empty;
                }
                if (!string.IsNullOrWhiteSpace(privateKey))
                {
                    using (var provider = new RSACryptoServiceProvider())
                    {
                        var inputBytes = Convert.FromBase64String(encryptedInput);
                        provider.FromXmlString(privateKey);
                        // No padding allowance here: each ciphertext block is exactly the modulus
                        // length, 256 bytes for a 2048-bit key.
                        var bufferSize = (provider.KeySize / 8);
                        var buffer = new byte[bufferSize];
                        using (MemoryStream inputStream = new MemoryStream(inputBytes),
                            outputStream = new MemoryStream())
                        {
                            while (true)
                            {
                                var readSize = inputStream.Read(buffer, 0, bufferSize);
                                if (readSize <= 0)
                                {
                                    break;
                                }
                                var temp = new byte[readSize];
                                Array.Copy(buffer, 0, temp, 0, readSize);
                                var rawBytes = provider.Decrypt(temp, false);
                                outputStream.Write(rawBytes, 0, rawBytes.Length);
                            }
                            // UTF-8 decoding runs once on the joined output, so a multi-byte
                            // character split across two encryption chunks comes back whole.
                            return Encoding.UTF8.GetString(outputStream.ToArray());
                        }
                    }
                }
                return string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
        
        /// <summary>
        /// Same block decryption as d, differing only in the default private key.
        /// </summary>
        public string d2(string encryptedInput, string privateKey = "")
        {
            try
            {
                if (string.IsNullOrEmpty(privateKey))
                {
                    privateKey = getDefault3();
                }
                if (string.IsNullOrEmpty(encryptedInput))
                {
                    return string.Empty;
                }
                if (!string.IsNullOrWhiteSpace(privateKey))
                {
                    using (var provider = new RSACryptoServiceProvider())
                    {
                        var inputBytes = Convert.FromBase64String(encryptedInput);
                        provider.FromXmlString(privateKey);
                        var bufferSize = (provider.KeySize / 8);
                        var buffer = new byte[bufferSize];
                        using (MemoryStream inputStream = new MemoryStream(inputBytes),
                            outputStream = new MemoryStream())
                        {
                            while (true)
                            {
                                var readSize = inputStream.Read(buffer, 0, bufferSize);
                                if (readSize <= 0)
                                {
                                    break;
                                }
                                var temp = new byte[readSize];
                                Array.Copy(buffer, 0, temp, 0, readSize);
                                var rawBytes = provider.Decrypt(temp, false);
                                outputStream.Write(rawBytes, 0, rawBytes.Length);
                            }
                            return Encoding.UTF8.GetString(outputStream.ToArray());
                        }
                    }
                }
                return string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Decrypts Base64 DES ciphertext with the provider's default CBC mode and PKCS7 padding
        /// and reads it as text with StreamReader's default UTF-8 handling. There is no try block,
        /// so bad Base64, wrong padding or null input throw to the caller.
        /// </summary>
        public string d3(string text)
        {
            var key = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 };
            var iv = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 };
            // Puts back '+' characters that became spaces, as happens when Base64 passes through
            // URL form decoding, so FromBase64String does not reject the text.
            text = text.Replace(' ', '+');
            var desCsp = new DESCryptoServiceProvider();
            using (var ms = new MemoryStream(Convert.FromBase64String(text)))
            {
                using (var cs = new CryptoStream(ms, desCsp.CreateDecryptor(key, iv), CryptoStreamMode.Read))
                {
                    using (var sr = new StreamReader(cs))
                        return sr.ReadToEnd();
                }
            }
        }

    }
}
