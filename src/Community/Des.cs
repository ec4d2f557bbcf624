/*
 * Encrypts and decrypts byte arrays with DES. Both public methods go through one Transform, which
 * uses the same ASCII key as key and IV, so decrypting needs the same key string used to encrypt.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Community
{
    /// <summary>
    /// DES加解密，密钥为8个字符，同时作为向量
    /// </summary>
    public static class Des
    {
        public static byte[] DESEncrypt(byte[] pData, string pKey)
        {
            return Transform(pData, pKey, true);
        }

        public static byte[] DESDecrypt(byte[] pData, string pKey)
        {
            return Transform(pData, pKey, false);
        }

        private static byte[] Transform(byte[] pData, string pKey, bool pEncrypt)
        {
            // DES needs an 8-byte key, so the key and IV creation fails unless the string is
            // exactly 8 ASCII characters.
            byte[] mKey = Encoding.ASCII.GetBytes(pKey);
            using (DESCryptoServiceProvider mDes = new DESCryptoServiceProvider())
            using (MemoryStream mStream = new MemoryStream())
            {
                ICryptoTransform mTransform = pEncrypt ? mDes.CreateEncryptor(mKey, mKey) : mDes.CreateDecryptor(mKey, mKey);
                using (CryptoStream mCrypto = new CryptoStream(mStream, mTransform, CryptoStreamMode.Write))
                {
                    // Leaving the inner using disposes the CryptoStream, which writes the final
                    // padded block into mStream. Calling ToArray any earlier would lose that
                    // block.
                    mCrypto.Write(pData, 0, pData.Length);
                }
                return mStream.ToArray();
            }
        }
    }
}
