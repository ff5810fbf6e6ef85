namespace Landeza.Shared.User;

/// <summary>
/// Kinds of events an IP address is recorded for.
/// </summary>
public enum IPUsage
{
    OrdinarySignUp,
    OrdinaryLogin,
    OrdinaryLogout,
}
