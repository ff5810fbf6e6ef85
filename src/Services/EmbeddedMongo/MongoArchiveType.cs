/*
 * Lists two archive formats for embedded Mongo: zip and tgz.
 */
namespace Landeza.Server.Common.Services.EmbeddedMongo;

public enum MongoArchiveType
{
    Zip,
    Tgz
}
