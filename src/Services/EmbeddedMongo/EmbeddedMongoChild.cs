/*
 * Declares an empty sealed class with no members or behavior.
 */
namespace Landeza.Server.Common.Services.EmbeddedMongo;

public sealed class EmbeddedMongoChild
{
}
