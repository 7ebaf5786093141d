// Stand-in for the vendor's helper library IMSExtentionLibrary, which can't be had here.
// Own code, written from its callers: only the members that the project calls.
using System;
using System.Security.Cryptography;
using System.Text;
using IMSExtentionLibrary.Models;
using Newtonsoft.Json;

namespace IMSExtentionLibrary
{
    public static class ImsEncryption
    {
        // AES keyed by the key string; the same text and key always give the same hex, as login's SQL compares it.
        static Aes Create(string key)
        {
            var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
            aes.IV = MD5.HashData(Encoding.UTF8.GetBytes(key));
            return aes;
        }

        public static string ImsPasswordHexEncrypt(string text, string key, Encoding encoding = null)
        {
            using var aes = Create(key);
            return Convert.ToHexString(aes.EncryptCbc((encoding ?? Encoding.UTF8).GetBytes(text), aes.IV));
        }

        public static string ImsPasswordHexDecrypt(string hex, string key, Encoding encoding = null)
        {
            using var aes = Create(key);
            return (encoding ?? Encoding.UTF8).GetString(aes.DecryptCbc(Convert.FromHexString(hex), aes.IV));
        }
    }

    public static class ImsCryptoService
    {
        // The AES key comes RSA-encrypted (OAEP SHA-256); the data is AES-CBC over UTF-8 JSON; all three in base64.
        public static string DecryptData(string privateKeyPem, ImsEncryptedData data)
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(privateKeyPem);
            using var aes = Aes.Create();
            aes.Key = rsa.Decrypt(Convert.FromBase64String(data.Key), RSAEncryptionPadding.OaepSHA256);
            return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(data.Data), Convert.FromBase64String(data.Iv)));
        }
    }

    public static class StringFunctions
    {
        public static T DeserializeObject<T>(string json) => JsonConvert.DeserializeObject<T>(json);
    }
}

namespace IMSExtentionLibrary.Models
{
    public class ImsEncryptedData
    {
        public ImsEncryptedData(string key, string data, string iv)
        {
            Key = key;
            Data = data;
            Iv = iv;
        }

        public string Key { get; }
        public string Data { get; }
        public string Iv { get; }
    }
}

// The vendor's namespace that LicenseController imports; nothing in it is used. A namespace exists for
// another assembly only through a type, so it holds one that nothing can see.
namespace IMS.Library.DbModels
{
    internal static class DbModels { }
}
