/*
 * Hashes passwords, and checking also reports whether a stored hash needs upgrading.
 */
namespace Landeza.Server.Common.Services
{
    public interface IPasswordHasher
    {
        string Hash(string password);

        (bool IsValid, bool NeedsUpgrade) Check(string hash, string password);
    }
}
