/*
 * Paired string transforms, one pair for credentials and one for key info, plus AddKeyInfo, which
 * takes no input and returns nothing.
 */
namespace ZaldeTec.Core.Interfaces.Services;

public interface ICredentialsService
{
    string EncryptCredential(string credential);
    string DecryptCredential(string encryptedCredential);
    string ProtectKeyInfo(string keyInfo);
    string UnprotectKeyInfo(string keyInfo);
    void AddKeyInfo();
}
