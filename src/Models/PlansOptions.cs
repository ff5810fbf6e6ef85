/*
 * Binds the Secret value from the configuration section named by Section.
 */
namespace Landeza.Server.Common.Models;

public class PlansOptions
{
    public const string Section = "Plans";
    public string Secret { get; set; }
}
