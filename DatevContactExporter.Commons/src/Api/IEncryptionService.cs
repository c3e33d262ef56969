/*
 * Contract for turning a string into an encrypted string and back.
 */
namespace DatevContactExporter.Commons.Api
{
    public interface IEncryptionService
    {
        string Encrypt(string input);
        string Decrypt(string input);
    }
}
