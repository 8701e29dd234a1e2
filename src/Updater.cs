using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;

namespace LorraNix;

//  The updater proper: finds out what build is current, works out what one
//  machine is missing, downloads it beside the game, and switches over once
//  every byte has been checked. Nothing here knows Avalonia exists.
//
//  The order of trust is the whole game: no file is believed before the list
//  that names its hash is believed, and that list is believed only after its
//  signature checks out. A copy that already carries the right hash never
//  travels again.

public sealed class Updater
{
    // Files downloaded at once, each over its own connection.
    const int Connections = 4;

    // How long a request may go without progress before it is given up.
    static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);

    readonly Uri _updates;
    readonly string _platform;
    readonly HttpClient _http;

    Manifest? _installed;

    public string Status { get; private set; } = "Checking for updates…";
    public string Detail { get; private set; } = "";
    public Phase Phase { get; private set; }
    public double Progress { get; private set; }
    public int? InstalledBuild { get; private set; }
    public string Notes { get; private set; } = "";
    public bool NewLauncherNeeded { get; private set; }
    public bool CanPlay { get; private set; }

    public event Action? Changed;

    public string Home { get; }

    public Updater()
    {
        string? configured = Environment.GetEnvironmentVariable("CYNOREL_UPDATES");
        // A trailing slash is required. Without it, relative paths resolved against the base would
        // replace its last segment.
        string server = configured is { Length: > 0 } ? configured : Release.UpdatesUrl;
        _updates = new(server.EndsWith('/') ? server : server + "/");

        string? platform = Environment.GetEnvironmentVariable("CYNOREL_PLATFORM");
        _platform = platform is { Length: > 0 } ? platform : "win";
        string? folder = Environment.GetEnvironmentVariable("CYNOREL_GAME_DIR");
        Home = folder is { Length: > 0 } ? folder : DefaultHome();

        // Many requests flow to one host at once.
        _http = new(new SocketsHttpHandler
        {
            MaxConnectionsPerServer = Connections,
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = Patience,
        });
        // The per-request tokens set the time limits. The client's own default of 100 seconds
        // would cut off any large file that is still making progress.
        _http.Timeout = Timeout.InfiniteTimeSpan;

        _installed = File.Exists(InstalledPath)
            ? Manifest.Read(File.ReadAllBytes(InstalledPath))
            : null;
        InstalledBuild = _installed?.Build;
        // Play needs both the record and the folder, so a deleted folder disables Play even when
        // installed.json remains.
        CanPlay = GameInstalled;
        Notes = _installed?.Notes ?? "";
    }

    // ── The folder the game lives in ──────────────────────────────

    static string DefaultHome()
    {
        if (!OperatingSystem.IsWindows())
        {
            return Path.Combine(Path.GetTempPath(), "lorranix-windows-test");
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LorraNix");
    }

    string InstalledPath => Path.Combine(Home, "installed.json");
    /// <summary>
    /// Before any install this falls back to "CYNOREL", giving for example Home/CYNOREL/CYNOREL.exe.
    /// </summary>
    string GameFolder => Path.Combine(Home, _installed?.App ?? "CYNOREL");
    string GameExe => Path.Combine(GameFolder, Path.GetFileName(GameFolder) + ".exe");
    bool GameInstalled => _installed is not null && Directory.Exists(GameFolder);

    // A running game holds its executable open: Windows refuses to share it.
    bool GameRunning
    {
        get
        {
            // Outside Windows, or before anything is installed, the game is never reported as
            // running, so Install does not wait.
            if (!OperatingSystem.IsWindows() || !File.Exists(GameExe))
            {
                return false;
            }

            try
            {
                // An exclusive open succeeds only when no other process has the file open. The
                // failure is read as the game still running.
                using (new FileStream(GameExe, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    return false;
                }
            }
            catch (IOException)
            {
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
        }
    }

    // ── Announcing what is happening, where affordable ────────────

    void Say(Phase phase, string status, string detail = "")
    {
        Phase = phase;
        Status = status;
        Detail = detail;
        Changed?.Invoke();
    }

    // ── Finding out ───────────────────────────────────────────────

    /// <summary>
    /// Asks the server what is current, closes the gap if there is one, and
    /// leaves the shell knowing whether CYNOREL may start.
    /// </summary>
    public async Task Check()
    {
        Say(Phase.Checking, "Checking for updates…");

        Manifest latest;
        byte[] json;
        try
        {
            (latest, json) = await FetchLatest();
        }
        catch (Exception e)
        {
            // When offline with a working install, the launcher reports Ready and not Failed.
            if (GameInstalled)
            {
                // Not having heard today's news costs nothing: what is
                // installed still runs.
                Say(Phase.Ready, "Couldn't check for updates.",
                    Sentence(Reason(e)) + " You can still play " + BuildText(InstalledBuild) + ".");
                return;
            }

            Say(Phase.Failed, "Couldn't reach the update server.", Reason(e));
            return;
        }

        Notes = latest.Notes;

        // Any release that asks for more than the launcher's own level stops here before anything
        // is downloaded.
        if (latest.MinimumLauncher > Release.LauncherBuild)
        {
            NewLauncherNeeded = true;
            Say(GameInstalled ? Phase.Ready : Phase.Failed,
                "This launcher is too old for the latest build.",
                "Download the new launcher from the update page.");
            return;
        }

        // An equal or lower server build counts as current, so the launcher never downgrades.
        if (_installed is not null && _installed.Build >= latest.Build && GameInstalled)
        {
            Say(Phase.Ready, "Up to date", BuildText(_installed.Build));
            return;
        }

        await Install(latest, json);
    }

    /// <summary>
    /// With trustOld false, old offers nothing. Any file whose hash came out wrong is then fetched
    /// fresh, and the recursion happens at most once.
    /// </summary>
    async Task Install(Manifest latest, byte[] json, bool trustOld = true)
    {
        // The check repeats every second until the executable is free, because files in use cannot
        // be replaced.
        while (GameRunning)
        {
            Say(Phase.WaitingForGame, "Close CYNOREL to update it",
                BuildText(latest.Build) + " is ready to download.");
            await Task.Delay(1000);
        }

        string staging = Path.Combine(Home, "staging");
        bool distrusted = false;

        try
        {
            Directory.CreateDirectory(staging);

            // Passing null here makes old.Has false and old.Chunks empty for every file.
            var old = new OldBuild(trustOld ? _installed : null, GameFolder);

            // A file the old build already has never travels, and a piece is
            // owed only once, however many files cut across it.
            var owed = new Dictionary<string, Piece>();
            foreach (ManifestFile f in latest.Files.Where(f => !old.Has(f)))
            {
                if (f.Chunks is { } pieces)
                {
                    foreach (Piece p in pieces)
                    {
                        // A piece the old build already holds, or one finished in an earlier run,
                        // is not fetched. Keying by hash also removes duplicates among files.
                        if (!old.Chunks.ContainsKey(p.Sha256) && !Staged(staging, p.Sha256))
                        {
                            owed[p.Sha256] = p;
                        }
                    }
                }
                else if (!Staged(staging, f.Sha256))
                {
                    // A file without chunks travels as a single piece named by its own hash.
                    owed[f.Sha256] = new(f.Sha256, f.Size, f.Deflate, f.Packed);
                }
            }

            long total = owed.Values.Sum(p => p.Packed);
            Progress = 0;
            Say(Phase.Downloading,
                InstalledBuild is null ? "Downloading CYNOREL…" : $"Updating to {BuildText(latest.Build)}…");

            var meter = new Meter(total);
            // The largest pieces start first, so a big file is not left running alone on one
            // connection while the other workers sit idle.
            var queue = new Queue<Piece>(owed.Values.OrderByDescending(p => p.Packed));
            using (var stop = new CancellationTokenSource())
            {
                Exception? failure = null;

                async Task Ticker()
                {
                    while (!stop.IsCancellationRequested)
                    {
                        (long got, long rate) = meter.Read();
                        // When nothing is owed, total is 0, and the bar shows full instead of
                        // dividing by zero.
                        Progress = total > 0 ? (double)got / total : 1;
                        Detail = $"{Megabytes(got)} of {Megabytes(total)}" + (rate > 0 ? $" · {Megabytes(rate)}/s" : "");
                        Changed?.Invoke();
                        try { await Task.Delay(200, stop.Token); } catch (OperationCanceledException) { }
                    }
                }

                async Task Worker()
                {
                    while (!stop.IsCancellationRequested)
                    {
                        Piece piece;
                        lock (queue)
                        {
                            if (queue.Count == 0)
                            {
                                break;
                            }

                            piece = queue.Dequeue();
                        }

                        try
                        {
                            await Fetch(piece, staging, meter, stop.Token);
                        }
                        catch (Exception e)
                        {
                            // Only the first failure is kept. The others are usually cancellations
                            // caused by stop.Cancel and would hide the real cause.
                            Interlocked.CompareExchange(ref failure, e, null);
                            stop.Cancel();
                            break;
                        }
                    }
                }

                Task ticker = Task.Run(Ticker);
                try
                {
                    await Task.WhenAll(Enumerable.Range(0, Connections).Select(_ => Task.Run(Worker)));
                }
                finally
                {
                    stop.Cancel();
                    await ticker;
                }

                if (failure is not null)
                {
                    throw failure;
                }

                Progress = 1;
                Say(Phase.Installing, "Installing…");
                await Task.Run(() => Assemble(latest, json, staging, old));

                InstalledBuild = latest.Build;
                CanPlay = true;
                Say(Phase.Ready, "Up to date", BuildText(latest.Build));
            }
        }
        catch (DamagedException) when (trustOld)
        {
            // The old build can't be trusted: go again without it.
            distrusted = true;
        }
        catch (Exception e)
        {
            // A failed update leaves the previous folder in place when it existed, so play stays
            // possible.
            CanPlay = GameInstalled;
            Say(GameInstalled ? Phase.Ready : Phase.Failed,
                "The update didn't finish.", Reason(e));
        }

        if (distrusted)
        {
            await Install(latest, json, false);
        }
    }

    async Task Fetch(Piece piece, string staging, Meter meter, CancellationToken stop)
    {
        string destination = Path.Combine(staging, piece.Sha256);
        string part = destination + ".part";
        var url = new Uri(_updates, $"{_platform}/files/{piece.Sha256}{(piece.Deflate ? ".z" : "")}");

        for (int attempt = 1;; attempt++)
        {
            // This is reset on every attempt, so a retry only takes back the bytes of its own
            // failed try.
            long counted = 0;
            try
            {
                using CancellationTokenSource patience = CancellationTokenSource.CreateLinkedTokenSource(stop);
                patience.CancelAfter(Patience);

                using HttpResponseMessage response = await _http.GetAsync(url,
                    HttpCompletionOption.ResponseHeadersRead, patience.Token);
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new LauncherException($"The update server answered {(int)response.StatusCode} for a file.");
                }

                using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                await using var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 64 << 10);
                Stream wire = await response.Content.ReadAsStreamAsync(patience.Token);

                // Counted before the body is unwrapped: the bar must move
                // while bytes travel.
                await using var network = new Counted(wire, bytes => { counted += bytes; meter.Add(bytes); });
                await using Stream source = piece.Deflate
                    ? new System.IO.Compression.DeflateStream(network, System.IO.Compression.CompressionMode.Decompress)
                    : network;

                var buffer = new byte[128 << 10];
                for (;;)
                {
                    // Reading moves the clock too.
                    patience.CancelAfter(Patience);
                    int taken = await source.ReadAsync(buffer, patience.Token);
                    if (taken == 0)
                    {
                        break;
                    }

                    hash.AppendData(buffer, 0, taken);
                    await output.WriteAsync(buffer.AsMemory(0, taken), patience.Token);
                }

                // The hash is taken over the unpacked bytes, so piece.Sha256 names the content and
                // not its compressed form.
                if (Convert.ToHexStringLower(hash.GetHashAndReset()) != piece.Sha256)
                {
                    throw new DamagedException("A downloaded file came out damaged. Try again.");
                }

                // No file ever sits half written under its final name.
                File.Move(part, destination, overwrite: true);
                break;
            }
            catch (Exception) when (attempt < 3 && !stop.IsCancellationRequested)
            {
                // A connection that dies mid-file takes its bytes back off
                // the meter.
                meter.Add(-counted);
                await Task.Delay(800 * attempt, stop);
            }
            catch
            {
                // Deleting the partial file keeps a stray .part out of staging. Staged only looks
                // for final names, so a .part is never taken as done.
                try { File.Delete(part); } catch (IOException) { }
                throw;
            }
        }
    }

    // ── Switching over ────────────────────────────────────────────

    /// <summary>
    /// Builds the new version beside the live one, checks every file, and
    /// swaps the folders.
    /// </summary>
    void Assemble(Manifest latest, byte[] json, string staging, OldBuild old)
    {
        string next = Path.Combine(Home, latest.App + ".new");
        Remove(next);
        Directory.CreateDirectory(next);

        foreach (string d in latest.Directories)
        {
            Directory.CreateDirectory(Inside(next, d));
        }

        // One instance is shared by every missing-file case. Only its message is used.
        var lost = new LauncherException("A file of the new build is missing. Try again.");
        foreach (ManifestFile f in latest.Files)
        {
            string destination = Inside(next, f.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

            string saved = Path.Combine(staging, f.Sha256);
            if (old.Has(f))
            {
                // The old copy is hashed while it is written, so a file that changed on disk since
                // installation is caught here rather than in the game.
                if (Copied(Inside(old.Root, f.Path), destination) != f.Sha256)
                {
                    throw new DamagedException("A file of the installed game is damaged. Try again.");
                }
            }
            else if (f.Chunks is { } pieces)
            {
                using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
                {
                    foreach (Piece p in pieces)
                    {
                        byte[] bytes;
                        string part = Path.Combine(staging, p.Sha256);
                        // A staged piece is preferred over the old build's copy, since it was
                        // already verified on arrival.
                        if (File.Exists(part))
                        {
                            bytes = File.ReadAllBytes(part);
                        }
                        else if (old.Chunks.TryGetValue(p.Sha256, out (string File, long Offset) at))
                        {
                            using var from = File.OpenRead(Inside(old.Root, at.File));
                            from.Seek(at.Offset, SeekOrigin.Begin);
                            // ReadExactly throws if the old file ends before p.Size bytes, so a
                            // short file cannot yield a silently short piece.
                            bytes = new byte[p.Size];
                            from.ReadExactly(bytes);
                        }
                        else
                        {
                            throw lost;
                        }

                        hash.AppendData(bytes);
                        output.Write(bytes);
                    }
                }

                // The whole file is checked again after assembly, because old chunks were read
                // without their own check.
                if (Convert.ToHexStringLower(hash.GetHashAndReset()) != f.Sha256)
                {
                    throw new DamagedException("A file of the new build came out damaged. Try again.");
                }
            }
            else if (File.Exists(saved))
            {
                File.Copy(saved, destination, overwrite: true);
            }
            else
            {
                throw lost;
            }

            if (!OperatingSystem.IsWindows())
            {
                // For executables this gives rwxr-xr-x (755), and rw-r--r-- (644) for everything
                // else.
                File.SetUnixFileMode(destination, f.Executable ? UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute : UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
            }
        }

        foreach (ManifestLink link in latest.Links ?? Array.Empty<ManifestLink>())
        {
            File.CreateSymbolicLink(Inside(next, link.Path), link.Target);
        }

        // An older fallback is cleared first, because Directory.Move fails if the target already
        // exists.
        string previous = Path.Combine(Home, "previous");
        Remove(previous);

        string live = Path.Combine(Home, latest.App);
        if (Directory.Exists(live))
        {
            // The live build steps aside first, so a failed move can put it
            // back.
            Patiently(() => Directory.Move(live, previous));
        }

        try
        {
            Patiently(() => Directory.Move(next, live));
        }
        catch
        {
            // If the new build never arrived, the old one moves back, so the game keeps its last
            // working folder.
            if (!Directory.Exists(live) && Directory.Exists(previous))
            {
                Directory.Move(previous, live);
            }

            throw;
        }

        // The record is written only after the new folder sits under the live name. A crash before
        // this point leaves installed.json describing the older build.
        File.WriteAllBytes(InstalledPath, json);
        _installed = latest;

        // A removal that still fails simply waits for next time.
        try { Remove(previous); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        try { Remove(staging); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    static string Copied(string from, string to)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var input = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.Read, 64 << 10);
        using var output = new FileStream(to, FileMode.Create, FileAccess.Write, FileShare.None, 64 << 10);

        var buffer = new byte[128 << 10];
        int taken;
        while ((taken = input.Read(buffer)) > 0)
        {
            hash.AppendData(buffer, 0, taken);
            output.Write(buffer, 0, taken);
        }

        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    static bool Staged(string staging, string sha) => File.Exists(Path.Combine(staging, sha));

    /// <summary>A path from the release, held inside the folder that was named.</summary>
    static string Inside(string root, string path)
    {
        string[] parts = path.Split('/', '\\');
        // Rooted paths and any empty, "." or ".." segment are refused. A name like "a//b" is
        // rejected as well.
        if (Path.IsPathRooted(path) || parts.Any(p => p is ".." or "" or "."))
        {
            throw new LauncherException("The release names a file outside the game's folder.");
        }

        return Path.Combine([root, .. parts]);
    }

    /// <summary>Removes a folder even when something still holds one of its files.</summary>
    static void Remove(string folder)
    {
        if (Directory.Exists(folder))
        {
            Patiently(() => Directory.Delete(folder, recursive: true));
        }
    }

    static void Patiently(Action act)
    {
        for (int attempt = 1;; attempt++)
        {
            try
            {
                act();
                return;
            }
            catch (Exception e) when ((e is IOException or UnauthorizedAccessException) && attempt < 6)
            {
                // Six tries with five waits of 400 ms give about 2 seconds of grace. The sixth
                // failure propagates.
                Thread.Sleep(400);
            }
        }
    }

    // ── Playing ───────────────────────────────────────────────────

    /// <summary>
    /// Starts CYNOREL and lets it take the mouse. <c>true</c> means the launcher
    /// should step aside; <c>false</c> means it did not start and why.
    /// </summary>
    public bool Play()
    {
        // Play is refused during any other phase, including while files are being swapped.
        if (!CanPlay || Phase is not Phase.Ready)
        {
            return false;
        }

        try
        {
            var start = new ProcessStartInfo(GameExe)
            {
                WorkingDirectory = GameFolder,
                UseShellExecute = true,
            };
            using Process? game = Process.Start(start);
            return true;
        }
        catch (Exception e)
        {
            Say(Phase.Ready, "CYNOREL didn't start.", e.Message);
            return false;
        }
    }

    public void OpenUpdatePage()
    {
        try
        {
            var start = new ProcessStartInfo(_updates.ToString()) { UseShellExecute = true };
            using Process? page = Process.Start(start);
        }
        catch (Exception e)
        {
            // Phase and Status stay as they were. Only the detail line changes, to give the
            // address.
            Say(Phase, Status, $"Open {_updates} in your browser. ({e.Message})");
        }
    }

    // ── Finding out what is current ───────────────────────────────

    /// <summary>
    /// What the server says is current, believed only once its signature
    /// checks out.
    /// </summary>
    async Task<(Manifest Latest, byte[] Json)> FetchLatest()
    {
        byte[] json;
        try
        {
            json = await Get(_platform + "/latest.json");
            byte[] signature = await Get(_platform + "/latest.json.sig");
            // A signature failure gets exactly one retry after 1.5 seconds. Any other failure
            // surfaces at once.
            return (Manifest.Verified(json, signature), json);
        }
        catch (LauncherException e) when (e.Message.Contains("signed"))
        {
            // Between two releases the server can hand over the old text with
            // the new signature, or the other way round; a moment settles it.
            await Task.Delay(1500);
            json = await Get(_platform + "/latest.json");
            byte[] signature = await Get(_platform + "/latest.json.sig");
            return (Manifest.Verified(json, signature), json);
        }
    }

    /// <summary>
    /// One request, held for at most <see cref="Patience"/>.
    /// </summary>
    async Task<byte[]> Get(string path)
    {
        using CancellationTokenSource patience = new(Patience);
        using HttpResponseMessage response = await _http.GetAsync(
            new Uri(_updates, path), patience.Token);

        if (response.StatusCode != HttpStatusCode.OK)
        {
            throw new LauncherException($"The update server answered {(int)response.StatusCode}.");
        }

        // The same token covers the body, so 30 seconds bounds the whole request and not just the
        // headers.
        return await response.Content.ReadAsByteArrayAsync(patience.Token);
    }

    // ── Wording ───────────────────────────────────────────────────

    /// <summary>
    /// What a failed request says about itself. The launcher's own complaints
    /// are worded already; only the network's words need translating.
    /// </summary>
    static string Reason(Exception e) =>
        e switch
        {
            LauncherException => e.Message,
            OperationCanceledException => "The update server took too long to answer.",
            HttpRequestException { InnerException: { } why } => why.Message,
            _ => e.Message,
        };

    static string Sentence(string words) =>
        words.TrimEnd().EndsWith('.') ? words.TrimEnd() : words.TrimEnd() + ".";

    /// <summary>
    /// Sizes under 1 GiB are whole MiB, and any non-zero size shows at least "1 MB". For example,
    /// 500 bytes shows "1 MB", 5,242,880 shows "5 MB", and 2,147,483,648 shows "2.0 GB".
    /// </summary>
    public static string Megabytes(long bytes) =>
        bytes < 1 << 30 ? $"{Math.Max(bytes >> 20, bytes > 0 ? 1 : 0)} MB" : $"{bytes / 1_073_741_824.0:0.0} GB";

    public static string BuildText(int? build) => build is { } n ? $"Build {n}" : "the game";

    // Previews and tests build a bare shell with none of this.
    internal Updater(Phase phase, string status, string detail, double progress,
        string notes, bool canPlay, bool newLauncher = false)
    {
        Home = "";
        _updates = new(Release.UpdatesUrl);
        _platform = "win";
        _http = new();
        Phase = phase;
        Status = status;
        Detail = detail;
        Progress = progress;
        Notes = notes;
        CanPlay = canPlay;
        NewLauncherNeeded = newLauncher;
    }
}
