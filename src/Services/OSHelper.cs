/*
 * Classifies the running OS as Windows, Ubuntu, Fedora or Unknown. Non-Windows hosts are
 * identified from the ID line of /etc/os-release, and the constructor stores the result once.
 */
namespace Landeza.Server.Common.Services;

public class OSHelper
{
    public readonly OSEnum Platform;
    public OSHelper()
    {
        Platform = GetOS();
    }

    public static OSEnum GetOS()
    {
        if (OperatingSystem.IsWindows()) return OSEnum.Windows;
        return LinuxId();
    }

    private static OSEnum LinuxId()
    {
        IEnumerable<string> lines = File.Exists("/etc/os-release") ? File.ReadLines("/etc/os-release") : [];
        foreach (string line in lines)
        {
            // StartsWith skips keys such as VERSION_ID. Only the first ID line decides, after its
            // quotes are trimmed.
            if (line.StartsWith("ID="))
            {
                string id = line.Substring(3).Trim('"', '\'');
                return id switch
                {
                    "ubuntu" => OSEnum.Ubuntu,
                    "fedora" => OSEnum.Fedora,
                    _ => OSEnum.Unknown
                };
            }
        }
        return OSEnum.Unknown;
    }
}
