using Landeza.Server.Common.Services.ResourceFetching;

namespace Landeza.Server.Common.Services.EmbeddedMongo;

/// <summary>
/// Bound from the "EmbeddedMongo" configuration section. Relative paths (InstallDir, DataDir and
/// Source.LocalPath) are resolved against the content root.
/// </summary>
public class EmbeddedMongoOptions
{
    public bool Enabled { get; set; }

    public string BindIp { get; set; } = "127.0.0.1";

    public int Port { get; set; } = 27017;

    /// <summary>
    /// Where the mongod archive comes from: LocalPath, AlternativeUrl, then the primary URL for
    /// this OS (PrimaryUrlUbuntu/Fedora/Windows), or PrimaryUrl when the OS has none.
    /// </summary>
    public ResourceSourceOptions Source { get; set; } = new();

    public MongoArchiveType ArchiveType { get; set; } = MongoArchiveType.Tgz;

    /// <summary>
    /// Holds the provisioned archive and its unpacked copy; the archive must contain bin/mongod
    /// (bin/mongod.exe on Windows), at its root or under one top folder.
    /// </summary>
    public string InstallDir { get; set; } = Path.Combine("Data", "embedded-mongo");

    /// <summary>The --dbpath of the child; created when missing.</summary>
    public string DataDir { get; set; } = Path.Combine("Data", "embedded-mongo-db");
}
