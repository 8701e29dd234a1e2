/*
 * Runs the launcher's Updater end to end against UpdateService on the loopback address, with files
 * and network kept in each test's own temporary folder. The constructor takes a free port and
 * points Updater there through environment variables. Game builds a game folder for a build
 * number, Publish signs it into a release and starts the service on the first call, and Checked
 * runs one check. Tests clear and read the service's Served queue to show which files and pieces
 * travelled. The static constructor puts the test key's public half into Manifest's trusted key
 * before any Updater runs.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using LorraNix.Stubs;
using Org.BouncyCastle.Crypto.Parameters;
using Xunit;

namespace LorraNix.Tests;

// Updater reads its settings from the environment, so these run one at a time, in one class.
// The stand-in game is a shell script, and executable bits are compared.
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// Used both as the CYNOREL_PLATFORM value and as the release subfolder, so served paths look
    /// like "linux/files/{sha256}".
    /// </summary>
    const string Platform = "linux";
    /// <summary>
    /// Files over 4096 bytes are cut into pieces: realm.dat, at 3 × 4096 = 12288 bytes, makes three
    /// pieces, while lore.txt, 19 characters × 100 = 1900 bytes, travels whole.
    /// </summary>
    const int PieceSize = 4096;

    // The tests' own release key: Manifest.cs trusts only the update service's, so its public
    // half goes into Manifest's key array here, in the test, and nowhere else.
    static readonly byte[] Key = RandomNumberGenerator.GetBytes(32);

    /// <summary>
    /// Reads the private static field by reflection and overwrites its bytes in place with the
    /// 32-byte Ed25519 public key, so Updater accepts releases signed with Key and refuses those
    /// signed with any other key.
    /// </summary>
    static UpdateTests()
    {
        byte[] trusted = (byte[])typeof(Manifest).GetField("UpdateServiceKey", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        new Ed25519PrivateKeyParameters(Key, 0).GeneratePublicKey().GetEncoded().CopyTo(trusted, 0);
    }

    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder, and Dispose
    /// deletes it.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("lorranix-tests").FullName;
    readonly string _release;
    readonly string _home;
    readonly int _port;
    UpdateService? _service;

    public UpdateTests()
    {
        _release = Path.Combine(_dir, "release");
        _home = Path.Combine(_dir, "home");
        // Binding port 0 lets the OS pick a free port; the probe is disposed at once so
        // UpdateService can bind that port later.
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }

        // These are process-wide, so tests in this class must not run in parallel.
        Environment.SetEnvironmentVariable("CYNOREL_UPDATES", $"http://127.0.0.1:{_port}");
        Environment.SetEnvironmentVariable("CYNOREL_PLATFORM", Platform);
        Environment.SetEnvironmentVariable("CYNOREL_GAME_DIR", _home);
    }

    public void Dispose()
    {
        // Null when a test never published, as at the start of
        // AnUnreachableServiceLeavesAnInstallPlayable.
        _service?.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// The folder the tests expect the installed game in: the published folder name, CYNOREL, under
    /// the game home.
    /// </summary>
    string Live => Path.Combine(_home, "CYNOREL");

    /// <summary>The stand-in game of stubs/, with data beside it: realm.dat is cut into three
    /// pieces of which each build changes the middle one, lore.txt travels whole and deflated.</summary>
    string Game(int build)
    {
        string root = Path.Combine(_dir, $"game{build}", "CYNOREL");
        // Each build's folder is made once and then reused, so Game(1) called again returns the
        // same bytes.
        if (Directory.Exists(root))
        {
            return root;
        }

        Directory.CreateDirectory(Path.Combine(root, "data"));
        Directory.CreateDirectory(Path.Combine(root, "saves"));
        string repo = AppContext.BaseDirectory;
        // Walks up from the test binaries until a folder holding stubs/CYNOREL turns up.
        while (!Directory.Exists(Path.Combine(repo, "stubs", "CYNOREL")))
        {
            repo = Path.GetDirectoryName(repo)!;
        }

        File.Copy(Path.Combine(repo, "stubs", "CYNOREL", "CYNOREL.exe"), Path.Combine(root, "CYNOREL.exe"));
        // Seed 1 fills all three pieces, then seed build + 1 rewrites only bytes 4096 to 8191, so
        // builds 1 and 2 share their first and last pieces.
        byte[] realm = new byte[3 * PieceSize];
        new Random(1).NextBytes(realm);
        new Random(build + 1).NextBytes(realm.AsSpan(PieceSize, PieceSize));
        File.WriteAllBytes(Path.Combine(root, "data", "realm.dat"), realm);
        File.WriteAllText(Path.Combine(root, "data", "lore.txt"), string.Concat(Enumerable.Repeat("The realm of Wend. ", 100)));
        // A relative link; Publish records it with the target "data/realm.dat".
        File.CreateSymbolicLink(Path.Combine(root, "realm.lnk"), "data/realm.dat");
        return root;
    }

    void Publish(string game, int build, byte[]? key = null, int minimumLauncher = 1)
    {
        UpdateService.Publish(game, _release, build, $"## Build {build}", key ?? Key, Platform, PieceSize, minimumLauncher);
        // The service starts only once; later publishes rewrite files it reads again on each
        // request.
        _service ??= new UpdateService(_release, _port);
    }

    static async Task<Updater> Checked()
    {
        var updater = new Updater();
        await updater.Check();
        return updater;
    }

    /// <summary>Build 1 installed and build 2 published; the count of served files starts here.</summary>
    async Task<string> OneInstalledTwoPublished()
    {
        Publish(Game(1), 1);
        await Checked();
        string two = Game(2);
        Publish(two, 2);
        // Clearing here makes the assertions count only what the update to build 2 fetches.
        _service!.Served.Clear();
        return two;
    }

    /// <summary>The hash of realm.dat's middle piece, the one piece each build changes.</summary>
    static string Middle(string game) =>
        Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(game, "data", "realm.dat")).AsSpan(PieceSize, PieceSize)));

    /// <summary>
    /// Keeps file and piece downloads and drops latest.json and its .sig.
    /// </summary>
    string[] FilesServed() => _service!.Served.Where(p => p.Contains("/files/")).ToArray();

    /// <summary>The installed folder holds the game as published: bytes, executable bits, folders and links.</summary>
    static void Same(string game, string installed)
    {
        foreach (string path in Directory.EnumerateFileSystemEntries(game, "*", SearchOption.AllDirectories))
        {
            string there = Path.Combine(installed, Path.GetRelativePath(game, path));
            // FileInfo reports LinkTarget for links to folders as well as to files, so this branch
            // catches every link.
            if (new FileInfo(path).LinkTarget is { } target)
            {
                Assert.Equal(target, new FileInfo(there).LinkTarget);
            }
            else if (Directory.Exists(path))
            {
                Assert.True(Directory.Exists(there), there);
            }
            else
            {
                Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(there));
                // Only the owner's execute bit is compared.
                Assert.Equal(File.GetUnixFileMode(path) & UnixFileMode.UserExecute, File.GetUnixFileMode(there) & UnixFileMode.UserExecute);
            }
        }
    }

    [Fact]
    public async Task InstallsFromNothingThenPlays()
    {
        string game = Game(1);
        Publish(game, 1);

        Updater updater = await Checked();

        Assert.Equal((Phase.Ready, "Up to date", true, 1), (updater.Phase, updater.Status, updater.CanPlay, updater.InstalledBuild));
        Assert.Equal("## Build 1", updater.Notes);
        Same(game, Live);
        Assert.True(File.Exists(Path.Combine(_home, "installed.json")));
        // lore.txt repeats one phrase, so its deflated form is smaller and it is served as
        // {sha256}.z.
        Assert.Contains(FilesServed(), p => p.EndsWith(".z"));

        Assert.True(updater.Play());
        string started = Path.Combine(Live, "started.log");
        // Polls up to 100 times, 50 ms apart, giving the started game about five seconds to write
        // its log.
        for (int wait = 0; wait < 100 && !File.Exists(started); wait++)
        {
            await Task.Delay(50);
        }

        Assert.StartsWith("started", File.ReadAllText(started));
    }

    [Fact]
    public async Task UpdatesOnlyWhatChanged()
    {
        string two = await OneInstalledTwoPublished();

        Updater updater = await Checked();

        Assert.Equal((Phase.Ready, "Up to date", "Build 2"), (updater.Phase, updater.Status, updater.Detail));
        Same(two, Live);
        // Only realm.dat's middle piece travels; its other pieces and every other file come from build 1.
        Assert.Equal([$"{Platform}/files/{Middle(two)}"], FilesServed());
        // An update that finishes leaves neither the previous build nor the staging folder behind.
        Assert.False(Directory.Exists(Path.Combine(_home, "previous")));
        Assert.False(Directory.Exists(Path.Combine(_home, "staging")));

        _service!.Served.Clear();
        // With build 2 already installed, a second check fetches no file or piece.
        Updater again = await Checked();
        Assert.Equal((Phase.Ready, "Up to date"), (again.Phase, again.Status));
        Assert.Empty(FilesServed());
    }

    [Fact]
    public async Task RefusesReleasesItCannotTrust()
    {
        // Signed by another key: refused before any file travels.
        Publish(Game(1), 1, key: RandomNumberGenerator.GetBytes(32));
        Updater stranger = await Checked();
        Assert.Equal(Phase.Failed, stranger.Phase);
        Assert.Contains("isn't signed", stranger.Detail);
        Assert.Empty(FilesServed());

        // Signed, but naming a path outside the game's folder.
        Publish(Game(1), 1);
        string latest = Path.Combine(_release, Platform, "latest.json");
        // The edited manifest is signed again with Key, so the signature check passes and only the
        // path check can refuse it.
        byte[] json = System.Text.Encoding.UTF8.GetBytes(File.ReadAllText(latest).Replace("\"data/lore.txt\"", "\"../lore.txt\""));
        File.WriteAllBytes(latest, json);
        File.WriteAllText(latest + ".sig", UpdateService.Sign(json, Key));
        Updater escaped = await Checked();
        Assert.Equal((Phase.Failed, "The update didn't finish.", "The release names a file outside the game's folder."),
            (escaped.Phase, escaped.Status, escaped.Detail));

        // Both refusals happen before anything is installed.
        Assert.False(File.Exists(Path.Combine(_home, "installed.json")));
        Assert.False(Directory.Exists(Live));
    }

    [Fact]
    public async Task ANewerLauncherIsAskedFor()
    {
        Publish(Game(1), 1, minimumLauncher: 2);
        Updater bare = await Checked();
        // With nothing installed, a release that needs a newer launcher leaves nothing to play.
        Assert.Equal((Phase.Failed, true, false), (bare.Phase, bare.NewLauncherNeeded, bare.CanPlay));
        Assert.Empty(FilesServed());

        Publish(Game(1), 1);
        await Checked();
        Publish(Game(2), 2, minimumLauncher: 2);
        Updater installed = await Checked();
        // With build 1 installed, the same demand keeps build 1 playable rather than failing.
        Assert.Equal((Phase.Ready, true, true, 1), (installed.Phase, installed.NewLauncherNeeded, installed.CanPlay, installed.InstalledBuild));
    }

    [Fact]
    public async Task AnUnreachableServiceLeavesAnInstallPlayable()
    {
        Updater bare = await Checked();
        Assert.Equal((Phase.Failed, "Couldn't reach the update server."), (bare.Phase, bare.Status));

        Publish(Game(1), 1);
        await Checked();
        // Closing the listener makes the next check find nothing on the port.
        _service!.Dispose();
        Updater offline = await Checked();
        Assert.Equal((Phase.Ready, "Couldn't check for updates.", true), (offline.Phase, offline.Status, offline.CanPlay));
    }

    [Fact]
    public async Task ADamagedDownloadLeavesTheInstalledBuild()
    {
        string two = await OneInstalledTwoPublished();
        string served = Path.Combine(_release, Platform, "files", Middle(two));
        // Zeros of the same length keep the piece's size but break its hash; the path has no .z
        // because the random middle piece doesn't deflate smaller and is stored raw.
        File.WriteAllBytes(served, new byte[new FileInfo(served).Length]);

        Updater updater = await Checked();

        Assert.Equal((Phase.Ready, "The update didn't finish.", true, 1), (updater.Phase, updater.Status, updater.CanPlay, updater.InstalledBuild));
        Same(Game(1), Live);
    }

    [Fact]
    public async Task AFileChangedOnDiskSinceInstallIsFetchedAgain()
    {
        string two = await OneInstalledTwoPublished();
        // Same size, other bytes: the old build is trusted by size until its copy is hashed.
        string lore = Path.Combine(Live, "data", "lore.txt");
        File.WriteAllText(lore, new string('x', (int)new FileInfo(lore).Length));

        Updater updater = await Checked();

        Assert.Equal((Phase.Ready, "Up to date", "Build 2"), (updater.Phase, updater.Status, updater.Detail));
        Same(two, Live);
        // The trusting pass fetched the middle piece of realm.dat; the pass that no longer trusts
        // build 1 fetches the other four files and pieces.
        Assert.Equal(5, FilesServed().Length);
    }

    [Fact]
    public void HeadlessExitsZeroOnlyWhenPlayable()
    {
        // Exit code 1 with no service on the port and nothing installed, then 0 once build 1 has
        // been published and installed.
        Assert.Equal(1, Program.Main(["--headless"]));
        Publish(Game(1), 1);
        Assert.Equal(0, Program.Main(["--headless"]));
    }
}
