using WelroRo.Client.Storage;

namespace WelroRo.Client;

/// <summary>What a <see cref="WelroRoClient"/> is started with.</summary>
public sealed class ClientOptions
{
    /// <summary>The folder that holds this profile's database and files.</summary>
    public required string ProfileDir { get; init; }

    /// <summary>The relay given on the command line; used when the profile lists none.</summary>
    public required string ServerUrl { get; init; }

    /// <summary>Where the database key is remembered; null keeps it in a file in the profile.</summary>
    public IKeyCache? KeyCache { get; init; }

    /// <summary>How long to wait for a receipt before each resend; null takes the default table.</summary>
    public TimeSpan[]? AckBackoff { get; init; }

    /// <summary>Whether received letters are acknowledged to their sender.</summary>
    public bool SendAcks { get; init; } = true;

    /// <summary>Pause between two file chunks sent.</summary>
    public TimeSpan ChunkDelay { get; init; }
}
