namespace LorraNix;

// the key that verifies manifests offline. public, so committing it is the right move.
internal static class Release
{
    public const string UpdatesUrl = "http://203.0.113.10:43600/";
    /// <summary>
    /// Base64 key used to verify manifests offline; changing it rejects every manifest signed with
    /// the old key.
    /// </summary>
    public const string PublicKey = "yruw5ZcVq8m/Xfs97AxKTxatuNOyyJTJP2BnSVwTA7Q=";
    public const int LauncherBuild = 1;
}

public enum Phase
{
    Checking,
    Downloading,
    Installing,
    Ready,
    WaitingForGame,
    Failed,
}
