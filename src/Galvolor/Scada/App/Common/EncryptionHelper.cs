/*
 * Provides reversible string encryption with DES under one of two keys taken from StringTable,
 * plus a salted MD5 digest. The constructor copies the chosen key into _secret once. EncryptString
 * and DecryptString then pass that key to the private Encrypt and Dencrypt pair, where the same
 * key bytes serve as both DES key and IV, and the ciphertext travels as text with two hex
 * characters per byte. A decryption failure comes back as null, while encryption and hashing let
 * their exceptions propagate to the caller.
 */
using App.Strings;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Galvolor.Scada.App.Common
{
    public class EncryptionHelper
    {
        /* 加密/解密 密钥 A
         */
        private string _encryptionKeyA = StringTable.GetString130();


        /* 加密/解密 密钥 B
         */
        private string _encryptionKeyB = StringTable.GetString131();


        /* MD5前缀
         * 防止中途图谋
         */
        private string _md5Prefix = StringTable.GetString132();


        /* MD5后缀
         * 防止中途图谋
         */
        private string _md5Surfix = StringTable.GetString133();

        /* 待加密/解密密钥
         */
        private string _secret = string.Empty;


        /// <summary>
        /// 构造函数 （默认加密密钥）
        /// </summary>
        public EncryptionHelper()
        {
            // Field initializers have already run, so both key strings exist when SetEncryptionKey
            // copies one into _secret.
            SetEncryptionKey();
        }

        /// <summary>
        /// 构造函数 （指定加密密钥）
        /// </summary>
        /// <param name="key"></param>
        public EncryptionHelper(EncryptionKeyEnum key)
        {
            SetEncryptionKey(key);
        }

        /* 设置加密密钥
         */
        private void SetEncryptionKey(EncryptionKeyEnum key = EncryptionKeyEnum.KeyA)
        {
            // KeyA is the default argument, so the parameterless constructor uses key A. The key
            // is chosen once, and every later call on this instance uses it.
            switch (key)
            {
                case EncryptionKeyEnum.KeyA:
                    _secret = _encryptionKeyA;
                    break;
                case EncryptionKeyEnum.KeyB:
                    _secret = _encryptionKeyB;
                    break;
            }
        }

        /* 字符串加密
         * 转换回来的字符串为十六进制字符
         */
        public string EncryptString(string str)
        {
            return Encrypt(str, _secret);
        }

        /* 字符串解密
         * 输入为十六进制字符串
         */
        public string DecryptString(string str)
        {
            return Dencrypt(str, _secret);
        }

        /* 获取字符串的MD5加密串
         * 算法： 前缀 + 字符串 + 后缀
         */
        public string GetMD5String(string str)
        {
            // The prefix and suffix are fixed, so the same input yields the same 16-byte digest on
            // every instance.
            str = _md5Prefix + str + _md5Surfix;
            MD5CryptoServiceProvider md5Hasher = new MD5CryptoServiceProvider();
            byte[] data = Encoding.UTF8.GetBytes(str);
            byte[] md5Data = md5Hasher.ComputeHash(data);
            string ret = string.Empty;
            foreach(byte b in md5Data)
            {
                // Each of the 16 digest bytes is formatted with the StringTable format string and
                // appended in order.
                ret += b.ToString(StringTable.GetString134());
            }
            return ret;
        }

        /* 加密方法
         */
        private string Encrypt(string str, string _encryptkey)
        {
            DESCryptoServiceProvider provider = new DESCryptoServiceProvider();
            byte[] _bytemima = Encoding.Default.GetBytes(str);
            // DES needs an 8-byte key and IV, so the selected key must be eight ASCII characters
            // or these setters throw.
            provider.Key = Encoding.ASCII.GetBytes(_encryptkey);
            provider.IV = Encoding.ASCII.GetBytes(_encryptkey);
            MemoryStream objMemoryStream = new MemoryStream();
            CryptoStream objCryptoStream = new CryptoStream(objMemoryStream, provider.CreateEncryptor(), CryptoStreamMode.Write);
            objCryptoStream.Write(_bytemima, 0, _bytemima.Length);
            // FlushFinalBlock writes the last padded block; without it the trailing ciphertext
            // bytes would be missing from the stream.
            objCryptoStream.FlushFinalBlock();
            StringBuilder resultNoBase64 = new StringBuilder();

            foreach (byte b in objMemoryStream.ToArray())
            {
                // Dencrypt reads this text back two characters at a time as base 16, so this
                // format must produce exactly two hex digits per byte for the round trip to work.
                resultNoBase64.AppendFormat(StringTable.GetString135(), b);
            }
            return resultNoBase64.ToString();
        }

        //解密
        private string Dencrypt(string pToDecrypt, string sKey)
        {
            try
            {
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();

                // Length / 2 truncates, so an odd-length input drops its last character; for
                // example, "0A1" gives the single byte 0x0A.
                byte[] inputByteArray = new byte[pToDecrypt.Length / 2];
                for (int x = 0; x < pToDecrypt.Length / 2; x++)
                {
                    // Convert.ToInt32 with base 16 throws on a non-hex pair such as "G1", and the
                    // catch then returns null.
                    int i = (Convert.ToInt32(pToDecrypt.Substring(x * 2, 2), 16));
                    inputByteArray[x] = (byte)i;
                }

                des.Key = Encoding.ASCII.GetBytes(sKey);
                des.IV = Encoding.ASCII.GetBytes(sKey);
                MemoryStream ms = new MemoryStream();
                CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(), CryptoStreamMode.Write);
                cs.Write(inputByteArray, 0, inputByteArray.Length);
                // A wrong key or altered ciphertext can make padding removal fail here, which also
                // ends in null.
                cs.FlushFinalBlock();

                // Encoding.Default is used on both sides, so text round-trips when encryption and
                // decryption run under the same system code page.
                return Encoding.Default.GetString(ms.ToArray());
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
