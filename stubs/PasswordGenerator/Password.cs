// Stand-in for the PasswordGenerator API that this project calls; not the published library.
using System.Security.Cryptography;

namespace PasswordGenerator;

/// <summary>
/// Makes random strings from the enabled character sets using a cryptographic random source.
/// </summary>
public class Password
{
    private const string Lowercase = "abcdefghijklmnopqrstuvwxyz";
    private const string Uppercase = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    private const string Numeric = "0123456789";
    private const string Special = "!#$%&*+-=?@^_~";

    private readonly string _characters;
    private readonly int _length;

    public Password(bool includeLowercase, bool includeUppercase, bool includeNumeric, bool includeSpecial, int passwordLength)
    {
        _characters = (includeLowercase ? Lowercase : "")
                      + (includeUppercase ? Uppercase : "")
                      + (includeNumeric ? Numeric : "")
                      + (includeSpecial ? Special : "");
        _length = passwordLength;
    }

    /// <summary>
    /// A new string of the configured length, each character drawn uniformly from the enabled sets.
    /// </summary>
    public string Next() => new(RandomNumberGenerator.GetItems<char>(_characters, _length));
}
