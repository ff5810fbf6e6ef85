using Landeza.Shared;

namespace Landeza.Server.Common;

/// <summary>
/// Puts the numeric error code in front of a message, so clients and logs can tell failures apart.
/// </summary>
public static class ErrUtility
{
    public static string ToCodedError(int code, string message) => $"[{code}] {message}";

    public static string ToCodedError(ErrorCode code, string message) => ToCodedError((int)code, message);
}
