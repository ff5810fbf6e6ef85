/*
 * Holds MongoDB database names and the connection string, which the embedded-Mongo post-configure
 * step can replace.
 */
namespace Landeza.Server.Common.Models;

public class MongoSettings
{
    public string Database { get; set; }
    public string IdentityDatabase { get; set; }
    public string AppDatabase { get; set; }
    public string ConnectionString { get; set; }
}
