/*
 * Computes MD5 digests of a byte array, of a string under a caller-chosen encoding, or of a file's
 * contents. Each result is returned as 32 lowercase hexadecimal characters built by the shared
 * nibble conversion.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Community
{
    /// <summary>
    /// MD5的公共方法
    /// </summary>
    public static class Md5
    {
        public static string GetKey(byte[] pData)
        {   
            MD5 mMd5 = new MD5CryptoServiceProvider();
            //计算指定Byte型数据的hash值  
            mMd5.Initialize();
            byte[] mByte = mMd5.ComputeHash(pData);  
            
            return ByteArrayToHexadecimalString(mByte);
        }

        public static string GetKey(string pString,Encoding pEncoding)
        {
            MD5 mMd5 = new MD5CryptoServiceProvider();
            mMd5.Initialize();
            // The key depends on the encoding: the same text gives different bytes, and so a
            // different key, under UTF-8 and UTF-16.
            byte[] mPassByte = pEncoding.GetBytes(pString);   
            byte[] mByte = mMd5.ComputeHash(mPassByte);
            
            return ByteArrayToHexadecimalString(mByte);
        }

        public static string GetKey(string pFilePath)
        {
            // The file is opened read-only and hashed as a stream, so it is not loaded into memory
            // all at once.
            FileStream mFileStream= new FileStream(pFilePath, FileMode.Open, FileAccess.Read);            
            MD5 mMd5 = new MD5CryptoServiceProvider();
            mMd5.Initialize();
            byte[] mByte = mMd5.ComputeHash(mFileStream); 
            mFileStream.Close();
            return ByteArrayToHexadecimalString(mByte);
        }
             
        /// <summary>
        /// 字节数组转十六进制字符串
        /// </summary>
        /// <param name="pByte">字节数组</param>
        /// <returns>返回十六进制字符串</returns>
        private static string ByteArrayToHexadecimalString(byte[] pByte)
        {
            StringBuilder mBuilder = new StringBuilder();

            for (int i = 0; i < pByte.Length; i++)
            {
                // Each byte yields two characters, high nibble first: 0xAB gives "ab" and 0x05
                // gives "05". Leading zeros are kept, so 16 digest bytes become 32 characters.
                mBuilder.Append(NibbleToHex((pByte[i] & 0xF0) >> 4));
                mBuilder.Append(NibbleToHex(pByte[i] & 0x0F));
            }
            return mBuilder.ToString();
        }
        /// <summary>
        /// 将int转成hex
        /// </summary>
        /// <param name="pIndex"></param>
        /// <returns></returns>
        private static char NibbleToHex(int pIndex)
        {
            // Values 10 to 15 map to 'a' to 'f'; the masks above pass only 0 to 15.
            if (pIndex < 10)
                return (char)('0' + pIndex);
            else
                return (char)('a' + (pIndex - 10));
        }
    }
}
