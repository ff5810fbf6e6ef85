/*
 * Identifies operating systems; Unknown comes first, so it is the default value.
 */
namespace Landeza.Server.Common.Services
{
    public enum OSEnum
    {
        Unknown,
        Fedora,
        Ubuntu,
        Windows
    }
}
