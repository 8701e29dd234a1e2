/*
 * Chooses one of three runs from the command line: a console-only update for a scheduled task, a
 * snapshot that paints the window with a pretended updater state into an image file, or the normal
 * desktop window. A named mutex lets only one desktop copy run; a second one just shows a message.
 * Failures are written to launcher.log and shown to the player, and on Windows, if the desktop
 * window itself throws, the player may update and start the game without it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;

namespace LorraNix;

/// <summary>Something went wrong that the launcher can name to the player.</summary>
public class LauncherException(string message) : Exception(message);

/// <summary>The installation is damaged and needs to come down again.</summary>
public sealed class DamagedException(string message) : LauncherException(message);

internal static class Program
{
    /// <summary>
    /// Sample patch notes with headings, bold text, nested points, a link and inline code, used
    /// only by the snapshot states that show news.
    /// </summary>
    private const string News =
        "## 2026-11-25: The realm is up to date (build 2)\n\n" +
        "- **Poll booths in every bank.** Write down what's broken, confusing or missing: every note is read.\n" +
        "- **Wendlore, the card game**, is on the realm: ask Mabel Quill in Elderford's inn for a deck.\n" +
        "  - Nested points read like this.\n\n" +
        "## 2026-11-25: Lock on and strafe\n" +
        "- **Tab locks on to an enemy.** Your clicks are for it, and you circle it with A and D.\n" +
        "- A line without a mark, with a [link](#somewhere) and `code` in it.\n\n" +
        "## 2026-11-23: Long quests and hidden places\n" +
        "- **Eight long quests** for the middle and late game, each with a place of its own that stays open afterwards.\n" +
        "- **Quest foes** hit hard: each quest says what fighting level it asks.\n" +
        "- **Launches carry you up** instead of putting you there, and the glider opens at the top.";

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int MessageBoxW(nint window, string text, string caption, uint type);

    [STAThread]
    public static int Main(string[] args)
    {
        try
        {
            // "--headless" anywhere wins; "--snapshot" needs a path after it and takes an optional
            // state, so "--snapshot out.png failed" paints the failed state and "--snapshot
            // out.png" paints "ready".
            if (args.Contains("--headless"))
                return Headless();
            int shot = Array.IndexOf(args, "--snapshot");
            if (shot >= 0 && shot + 1 < args.Length)
                return Snapshot(args[shot + 1], shot + 2 < args.Length ? args[shot + 2] : "ready");

            // Only one gets the installation's door.
            using var one = new Mutex(true, "LorraNix", out bool first);
            // first is false when another process already holds the mutex; the using keeps it held
            // until Main returns, which spans the whole window's life.
            if (!first) { Tell("The LorraNix is already open."); return 0; }

            try
            {
                return Build().StartWithClassicDesktopLifetime(args, ShutdownMode.OnMainWindowClose);
            }
            catch (Exception e)
            {
                // Windows broke under Avalonia. Offer the plain version.
                Crashed(e, ask: true);
                return 1;
            }
        }
        catch (Exception e)
        {
            // Errors outside the window's start, such as creating the mutex, are only logged and
            // told, with no fallback offered.
            Crashed(e);
            return 1;
        }
    }

    private static AppBuilder Build() =>
        AppBuilder.Configure<App>().UsePlatformDetect();

    /// <summary>Update without anybody watching: for the scheduled task.</summary>
    private static int Headless()
    {
        var updater = new Updater();
        Console.WriteLine("[launcher] into " + updater.Home);
        string said = "";
        var last = DateTime.MinValue;
        object quiet = new();
        updater.Changed += () =>
        {
            lock (quiet)
            {
                // Changed may fire often and from other threads: the lock guards said and last,
                // and a status equal to the last printed one is skipped unless two seconds have
                // passed, so progress every 100 ms under one status prints at most once per two
                // seconds.
                if (updater.Status == said && DateTime.UtcNow - last < TimeSpan.FromSeconds(2)) return;
                said = updater.Status;
                last = DateTime.UtcNow;
                Console.WriteLine("[launcher] " + updater.Status + " " + updater.Detail);
            }
        };
        updater.Check().GetAwaiter().GetResult();
        Console.WriteLine($"[launcher] {updater.Phase}: {updater.Status} {updater.Detail}");
        // The scheduler sees 0 only for a ready phase the game can be played from; a failed check
        // gives 1.
        return updater.Phase == Phase.Ready && updater.CanPlay ? 0 : 1;
    }

    /// <summary>Paint the window with a pretended state, and write it as an image.</summary>
    private static int Snapshot(string path, string state)
    {
        AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .SetupWithoutStarting();

        // An unknown state name falls back to the up-to-date state.
        var updater = state switch
        {
            // No network needed.
            "checking" => new Updater(Phase.Checking, "Checking for updates…", "", 0, "", false, false),
            "downloading" => new Updater(Phase.Downloading, "Updating to Build 4…", "212 MB of 486 MB · 18 MB/s", 0.44, News, false, false),
            "failed" => new Updater(Phase.Failed, "Couldn't reach the update server.", "No such host is known.", 0, "", false, false),
            "old" => new Updater(Phase.Ready, "This launcher is too old for the latest build.",
                "Download the new launcher from the update page.", 0, News, true, true),
            _ => new Updater(Phase.Ready, "Up to date", "Build 2", 1, News, true, false),
        };
        var window = new LauncherWindow(updater, check: false);
        window.Show();
        var frame = window.CaptureRenderedFrame();
        // A null frame means the headless renderer produced nothing, reported as exit code 1.
        if (frame is null) { Console.Error.WriteLine("[launcher] the window drew nothing"); return 1; }
        frame.Save(path);
        Console.WriteLine($"[launcher] {path} {frame.PixelSize.Width}x{frame.PixelSize.Height} ({Look.Title.Name}, {Look.Body.Name})");
        return 0;
    }

    private static void Crashed(Exception e, bool ask = false)
    {
        // Each crash overwrites the previous log, and a failure to write it is ignored so the
        // player is still told.
        string dir = OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorraNix")
            : Path.GetTempPath();
        string log = Path.Combine(dir, "launcher.log");
        try
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(log,
                $"LorraNix {Release.LauncherBuild}, {System.Runtime.InteropServices.RuntimeInformation.OSDescription}, " +
                $"{DateTime.Now:yyyy-MM-dd HH:mm}\n{e}\n");
        }
        catch (Exception) { }
        Console.Error.WriteLine(e);

        string text = "The LorraNix ran into a problem.\n\n" + e.Message + "\n\nThe details are in:\n" + log;
        if (!ask || !OperatingSystem.IsWindows()) { Tell(text); return; }

        // The window's own API did not open: try the plain route.
        if (MessageBoxW(0, text + "\n\nUpdate and start the game without the launcher's window? "
            + "That can take a few minutes with nothing on the screen; a message follows if it fails.",
            "LorraNix", 0x24) != 6)
            return;
        // Blocks on a full check and then plays; if Play returns false, the updater's own status
        // and detail explain why.
        try
        {
            var updater = new Updater();
            updater.Check().GetAwaiter().GetResult();
            if (!updater.Play()) Tell(updater.Status + "\n" + updater.Detail);
        }
        catch (Exception again) { Tell("That didn't work either.\n\n" + again.Message); }
    }

    private static void Tell(string words)
    {
        // Windows gets a message box, other systems only standard error.
        if (OperatingSystem.IsWindows()) MessageBoxW(0, words, "LorraNix", 0x40);
        else Console.Error.WriteLine(words);
    }
}
