/*
 * Encrypts, decrypts and checks passwords and other strings. Crypt creates a CryptService over a
 * freshly built data-protection container on every call, and its one-argument overloads fall back
 * to the class key. Crypto offers AES with the IV stored in front of the ciphertext, and Triple
 * DES keyed by an MD5 hash. The SSOKullanici extensions chain two Triple DES calls: the user's
 * Guid is encrypted under the class key and that Base64 result keys the password, so decryption
 * must re-derive the same intermediate key.
 */
using Telvenor.Model.General;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using System.Security.Cryptography;
using System.Text;

namespace Telvenor.Helper.Security
{
    public static class Crypt
    {
        /// <summary>
        /// Default key of the one-argument CryptPassword and DecryptPassword overloads, and so of
        /// CheckPassword as well.
        /// </summary>
        private static string key = "PROTECT_KEY_PLACEHOLDER";
        public static async Task<string> CryptPassword(this string input, string _key)
        {
           
            // Each call builds its own container with data protection registered and lets
            // ActivatorUtilities supply CryptService's constructor dependencies; the provider is
            // disposed when the method returns, after the awaited call has finished.
            ServiceCollection serviceCollection = new ServiceCollection();
            serviceCollection.AddDataProtection();
            using ServiceProvider serviceProvider = serviceCollection.BuildServiceProvider();
            CryptService cryptService = ActivatorUtilities.CreateInstance<CryptService>(serviceProvider);
           
            return await cryptService.Encrypt(input,_key);
        }

        public static async Task<string> CryptPassword(this string input)
        {
            return await CryptPassword(input, key);
        }

        public static async Task<string> DecryptPassword(this string input, string _key)
        {
           
            ServiceCollection serviceCollection = new ServiceCollection();
            serviceCollection.AddDataProtection();
            using ServiceProvider serviceProvider = serviceCollection.BuildServiceProvider();
            CryptService cryptService = ActivatorUtilities.CreateInstance<CryptService>(serviceProvider);

            return await cryptService.Decrypt(input, _key);
        }

        public static async Task<string> DecryptPassword(this string input)
        {
            return await DecryptPassword(input, key);
        }

        /// <summary>
        /// Decrypts input with the class key and compares the result with sifre by exact ordinal
        /// equality; any decryption exception yields false, so a wrong password and an unreadable
        /// stored value look the same to the caller.
        /// </summary>
        public static async Task<bool> CheckPassword(this string input, string sifre)
        {

            try
            {
                var pswrd = await DecryptPassword(input);
                if (pswrd == sifre)
                {
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
    }

    public static class Crypto
    {
        private static readonly string key = "PRODUCT_KEY_PLACEHOLDER";

        #region AES

        public static string AESVeriSifrele(string metin, string keyString)
        {
            // Şart 1: Şifreleme için kullanılan key 128 bit, 192 bit veya 256 bit yani 16, 24, 32 karakterden oluşmalıdır.
            byte[] key = Encoding.UTF8.GetBytes(keyString);

            // The key length counts UTF-8 bytes, so non-ASCII characters add bytes and a wrong
            // length makes CreateEncryptor throw; Aes.Create picks a random IV, so the same text
            // encrypts differently each time.
            using (Aes aes = Aes.Create())
            {
                using (ICryptoTransform encryptor = aes.CreateEncryptor(key, aes.IV))
                {
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                        {
                            // Disposing the writer flushes the text and closes the CryptoStream,
                            // which writes the final padded block; ToArray still works on the
                            // closed memory stream afterwards.
                            using (StreamWriter streamWriter = new StreamWriter(cryptoStream))
                            {
                                streamWriter.Write(metin);
                            }
                        }

                        byte[] iv = aes.IV;
                        byte[] ciphertext = memoryStream.ToArray();
                        // Output is the 16-byte IV followed by the ciphertext, in Base64: "abc"
                        // pads to one 16-byte block, giving 32 bytes and 44 characters.
                        byte[] result = new byte[iv.Length + ciphertext.Length];

                        Buffer.BlockCopy(iv, 0, result, 0, iv.Length);
                        Buffer.BlockCopy(ciphertext, 0, result, iv.Length, ciphertext.Length);

                        return Convert.ToBase64String(result);
                    }
                }
            }
        }

        public static string AESSifreliVeriyiCoz(string sifreliMetin, string sifrelemeIslemindeKullanilanKey)
        {
            // Expects the layout AESVeriSifrele produces, with the first 16 bytes being the IV;
            // non-Base64 text throws FormatException, and fewer than 16 decoded bytes give a
            // negative array length, which throws.
            byte[] encodedBytesWithIV = Convert.FromBase64String(sifreliMetin);
            byte[] iv = new byte[16];
            byte[] ciphertext = new byte[encodedBytesWithIV.Length - iv.Length];

            Buffer.BlockCopy(encodedBytesWithIV, 0, iv, 0, iv.Length);
            Buffer.BlockCopy(encodedBytesWithIV, iv.Length, ciphertext, 0, ciphertext.Length);

            byte[] key = Encoding.UTF8.GetBytes(sifrelemeIslemindeKullanilanKey);

            using (Aes aes = Aes.Create())
            {
                using (ICryptoTransform decryptor = aes.CreateDecryptor(key, iv))
                {
                    string result;

                    using (MemoryStream memoryStream = new MemoryStream(ciphertext))
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                        {
                            using (StreamReader streamReader = new StreamReader(cryptoStream))
                            {
                                result = streamReader.ReadToEnd();
                            }
                        }
                    }

                    return result;
                }
            }
        }
        #endregion

        #region 3DES
        /// <summary>
        /// MD5 turns a pKey of any length into a 16-byte Triple DES key. ECB mode uses no IV, so
        /// the same text and key always give the same output; "abc" pads to one 8-byte block, which
        /// is 12 Base64 characters.
        /// </summary>
        public static string Encrypt(string Text, string pKey)
        {
            byte[] byteHash;
            byte[] byteBuff;
            var objUTF8Encoding = new UTF8Encoding();
            var objMd5CryptoService = new MD5CryptoServiceProvider();
            byteHash = objMd5CryptoService.ComputeHash(objUTF8Encoding.GetBytes(pKey));

            var objTripleDESCryptoService = new TripleDESCryptoServiceProvider();
            objTripleDESCryptoService.Key = byteHash;
            objTripleDESCryptoService.Mode = CipherMode.ECB;         
            objTripleDESCryptoService.Padding = PaddingMode.PKCS7;
            byteBuff = objUTF8Encoding.GetBytes(Text);
            try
            {
                var cryptoTransform = objTripleDESCryptoService.CreateEncryptor();
                byteHash = cryptoTransform.TransformFinalBlock(byteBuff, 0, byteBuff.Length);
            }
            finally
            {
                // Runs even when the transform throws.
                objTripleDESCryptoService.Clear();
                objMd5CryptoService.Clear();
            }
            return Convert.ToBase64String(byteHash);
        }

        /// <summary>
        /// Reverses Encrypt with the same MD5-derived key; the decoded bytes must form whole 8-byte
        /// blocks with valid padding, or TransformFinalBlock throws.
        /// </summary>
        public static string Decrypt(string Text, string pKey)
        {
            byte[] byteHash;
            byte[] byteBuff;
            var objUTF8Encoding = new UTF8Encoding();

            var objMd5CryptoService = new MD5CryptoServiceProvider();
            byteHash = objMd5CryptoService.ComputeHash(objUTF8Encoding.GetBytes(pKey));

            var objTripleDESCryptoService = new TripleDESCryptoServiceProvider();
            objTripleDESCryptoService.Key = byteHash;
            objTripleDESCryptoService.Mode = CipherMode.ECB;
            objTripleDESCryptoService.Padding = PaddingMode.PKCS7;
            byteBuff = Convert.FromBase64String(Text);
            try
            {
                var cryptoTransform = objTripleDESCryptoService.CreateDecryptor();
                byteHash = cryptoTransform.TransformFinalBlock(byteBuff, 0, byteBuff.Length);
            }
            finally
            {
                objTripleDESCryptoService.Clear();
                objMd5CryptoService.Clear();
            }
            return objUTF8Encoding.GetString(byteHash);
        }

        public static async Task<string> DoubleEncrypt(this SSOKullanici sSOKullanici, string sifre)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(1));
            // A default-format Guid string has 36 characters, which pad to 40 bytes, so the
            // derived key is a 56-character Base64 string that Encrypt hashes again with MD5.
            string sifre1 = Encrypt(sSOKullanici.Guid.ToString(), key);

            string sifre2 = Encrypt(sifre, sifre1);
            return sifre2;
        }

        public static async Task<string> DoubleDecrypt(this SSOKullanici sSOKullanici, string sifre)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(1));
            // Yields the same key as DoubleEncrypt because Encrypt is deterministic for the same
            // Guid and class key.
            string sifre1 = Encrypt(sSOKullanici.Guid.ToString(), key);

            string sifre2 = Decrypt(sifre, sifre1);
            return sifre2;
        }

        public static async Task<bool> Kontrol(this SSOKullanici sSOKullanici, string sifre,string sifreli)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(1));
            // Decryption errors propagate here, unlike in CheckPassword.
            string sifre2 = await sSOKullanici.DoubleDecrypt(sifreli);

            return sifre2==sifre;
        } 

        #endregion
    }
}
