using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.DataProtection;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Database.DbContext;

namespace ZaldeTec.Services
{
    public sealed class CredentialsService : ICredentialsService
    {
        private readonly IDataProtector _provider;
        private readonly ZaldeTecDatabaseContext _db;
        private readonly ILogger<CredentialsService> _logger;

        public CredentialsService(IDataProtectionProvider provider, ZaldeTecDatabaseContext db, ILogger<CredentialsService> logger)
        {
            _provider = provider.CreateProtector("ZaldeTec.Services.CredentialManager");
            _db = db;
            _logger = logger;
        }

        /// <summary>
        /// Encrypts credentials with previously stored secret key from database
        /// </summary>
        /// <param name="credential">Credential to encrypt</param>
        /// <returns>Encrypted credential string</returns>
        public string EncryptCredential(string credential)
        {
            if (string.IsNullOrEmpty(credential)) return credential;

            try
            {
                Database.Entities.CredentialInfo credentialInfo = _db.CredentialInfos.First();
                byte[] key = Convert.FromBase64String(UnprotectKeyInfo(credentialInfo.SecretKey));
                byte[] iv = Convert.FromBase64String(UnprotectKeyInfo(credentialInfo.Salt));

                byte[] encrypted = EncryptData(credential, key, iv);
                return Convert.ToBase64String(encrypted);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Attempt to encrypt credential has failed");
                throw;
            }
        }

        /// <summary>
        /// Decrypts credential with previously stored secret key from database
        /// </summary>
        /// <param name="encryptedCredential">Credential string to decrypt</param>
        /// <returns>Decrypted credential string</returns>
        public string DecryptCredential(string encryptedCredential)
        {
            if (string.IsNullOrEmpty(encryptedCredential)) return encryptedCredential;

            try
            {
                Database.Entities.CredentialInfo credentialInfo = _db.CredentialInfos.First();
                byte[] key = Convert.FromBase64String(UnprotectKeyInfo(credentialInfo.SecretKey));
                byte[] iv = Convert.FromBase64String(UnprotectKeyInfo(credentialInfo.Salt));

                return DecryptData(Convert.FromBase64String(encryptedCredential), key, iv);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Attempt to decrypt credential has failed");
                throw;
            }
        }

        /// <summary>
        /// Encrypts data with provided key
        /// </summary>
        /// <param name="data">Data to encrypt</param>
        /// <param name="Key">Encryption key</param>
        /// <param name="IV">Initialization vector</param>
        /// <returns>Encrypted data</returns>
        private static byte[] EncryptData(string data, byte[] Key, byte[] IV)
        {
            if (data == null || data.Length <= 0)
                throw new ArgumentNullException("plainText");
            if (Key == null || Key.Length == 0)
                throw new ArgumentNullException("Key");
            if (IV == null || IV.Length == 0)
                throw new ArgumentNullException("IV");

            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;
                aes.IV = IV;

                ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter sw = new StreamWriter(cs))
                        {
                            sw.Write(data);
                        }
                        return ms.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Decrypts data with provided key
        /// </summary>
        /// <param name="encryptedData">Encrypted data</param>
        /// <param name="Key">Decryption key</param>
        /// <param name="IV">Initialization vector</param>
        /// <returns>Decrypted string</returns>
        public static string DecryptData(byte[] encryptedData, byte[] Key, byte[] IV)
        {
            if (encryptedData == null || encryptedData.Length == 0)
                throw new ArgumentNullException("cipherText");
            if (Key == null || Key.Length == 0)
                throw new ArgumentNullException("Key");
            if (IV == null || IV.Length == 0)
                throw new ArgumentNullException("IV");

            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;
                aes.IV = IV;

                ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

                using (MemoryStream ms = new MemoryStream(encryptedData))
                {
                    using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader sr = new StreamReader(cs))
                        {
                            return sr.ReadToEnd();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Protects key info with the data protector
        /// </summary>
        /// <param name="keyInfo">Key info string to protect</param>
        /// <returns>Protected key info string</returns>
        public string ProtectKeyInfo(string keyInfo)
        {
            return _provider.Protect(keyInfo);
        }

        /// <summary>
        /// Unprotects key info with the data protector
        /// </summary>
        /// <param name="keyInfo">Protected key info string to unprotect</param>
        /// <returns>Key info string</returns>
        public string UnprotectKeyInfo(string keyInfo)
        {
            return _provider.Unprotect(keyInfo);
        }

        /// <summary>
        /// Generate and store key and IV
        /// </summary>
        public void AddKeyInfo()
        {
            Database.Entities.CredentialInfo credentialInfo = GenerateKeyInfo();
            _db.Add(credentialInfo);
            _db.SaveChanges();
        }

        /// <summary>
        /// Generates new, protected key and IV
        /// </summary>
        /// <returns>CredentialInfo with new, protected key and IV</returns>
        private Database.Entities.CredentialInfo GenerateKeyInfo()
        {
            Database.Entities.CredentialInfo credentialInfo = new Database.Entities.CredentialInfo();
            using (Aes algorithm = GenerateSecretKey())
            {
                string key = Convert.ToBase64String(algorithm.Key);
                string iv = Convert.ToBase64String(algorithm.IV);

                credentialInfo.SecretKey = ProtectKeyInfo(key);
                credentialInfo.Salt = ProtectKeyInfo(iv);

                return credentialInfo;
            }
        }

        /// <summary>
        /// Generates secret key
        /// </summary>
        /// <returns>Aes</returns>
        private static Aes GenerateSecretKey()
        {
            Aes algorithm = Aes.Create();
            algorithm.GenerateKey();
            algorithm.GenerateIV();

            return algorithm;
        }
    }
}
