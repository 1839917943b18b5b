/*
 * Encrypts and decrypts credential strings, protects and unprotects key info, and adds key info.
 */
namespace ZaldeTec.Core.Interfaces.Services;
public interface ICredentialsService
{
    string EncryptCredential(string credential);
    string DecryptCredential(string encryptedCredential);
    public string ProtectKeyInfo(string keyInfo);
    public string UnprotectKeyInfo(string keyInfo);
    public void AddKeyInfo();
}
