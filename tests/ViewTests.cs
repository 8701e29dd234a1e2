/*
 * Runs the launcher's window under Avalonia's headless platform with Skia drawing, which the
 * assembly attribute wires in through BuildAvaloniaApp. One test starts the built app as a
 * separate process in --snapshot mode and reads the PNG it writes. The others build an Updater
 * with fixed phase, status and progress values, open a LauncherWindow on it, and find controls in
 * its visual tree. The notes test drives Notes directly, without a window.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(LorraNix.Tests.ViewTests))]

namespace LorraNix.Tests;

public class ViewTests
{
    // The app as --snapshot builds it: Skia drawing on the headless platform.
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>
    /// Show is needed so layout runs; Bounds, IsVisible and TranslatePoint only hold arranged
    /// values once the window is on screen.
    /// </summary>
    private static LauncherWindow Open(Updater updater)
    {
        var window = new LauncherWindow(updater, check: false);
        window.Show();
        return window;
    }

    /// <summary>
    /// Single throws on zero or several matches, so every lookup also asserts that its control is
    /// unique.
    /// </summary>
    private static T Find<T>(Window window, Func<T, bool>? which = null) =>
        window.GetVisualDescendants().OfType<T>().Single(which ?? (_ => true));

    [Fact]
    public void SnapshotPaintsTheWindowToAPng()
    {
        // The random name keeps parallel or repeated runs from sharing a file.
        var png = Path.Combine(Path.GetTempPath(), $"lorranix-{Guid.NewGuid():N}.png");
        using var run = Process.Start(new ProcessStartInfo("dotnet",
            [Path.Combine(AppContext.BaseDirectory, "LorraNix.dll"), "--snapshot", png, "failed"]))!;
        // WaitForExit returns false after 120 seconds, so a hung snapshot fails the test instead
        // of blocking it.
        Assert.True(run.WaitForExit(120_000));
        Assert.Equal(0, run.ExitCode);
        var bytes = File.ReadAllBytes(png);
        File.Delete(png);
        // Bytes 1 to 3 of the PNG signature are the ASCII letters "PNG".
        Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(bytes, 1, 3));
        // Width and height sit in the IHDR chunk at offsets 16 and 20 as big-endian 32-bit ints,
        // so this checks a 980 by 600 image.
        Assert.Equal((980, 600), (BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20))));
    }

    [AvaloniaTheory]
    [InlineData(Phase.Ready, true, true)]
    [InlineData(Phase.Ready, false, false)]
    [InlineData(Phase.Downloading, true, false)]
    public void ClickOnPlayReachesTheUpdaterOnlyWhenItMayPlay(Phase phase, bool canPlay, bool reaches)
    {
        // The preview updater has no game folder, so a Play that gets through says so in Status,
        // unless the system's opener takes the missing file and the view steps aside.
        var updater = new Updater(phase, "Up to date", "Build 2", 1, "", canPlay);
        var window = Open(updater);
        var played = false;
        ((LauncherView)window.Content!).Played += () => played = true;
        var play = Find<PlayButton>(window);
        // The button's centre is translated into window coordinates, because the mouse calls below
        // take points relative to the window.
        var middle = play.TranslatePoint(new Point(play.Bounds.Width / 2, play.Bounds.Height / 2), window)!.Value;
        // Moving the pointer there first lets the button see it enter before the press, as a real
        // click would.
        window.MouseMove(middle);
        window.MouseDown(middle, MouseButton.Left);
        window.MouseUp(middle, MouseButton.Left);
        Assert.Equal(reaches, played || updater.Status == "CYNOREL didn't start.");
    }

    [AvaloniaTheory]
    // state as --snapshot paints it: track, download page, try again, play, status in the bad colour
    [InlineData("failed", false, true, true, false, true)]
    [InlineData("old", false, true, false, true, false)]
    [InlineData("downloading", true, false, false, false, false)]
    [InlineData("ready", false, false, false, true, false)]
    public void RefreshShowsWhatTheStateAllows(string state, bool track, bool page, bool again, bool play, bool bad)
    {
        // Each state gets the same texts and values the snapshot paints, and any unknown name
        // falls back to "ready".
        var updater = state switch
        {
            "failed" => new Updater(Phase.Failed, "Couldn't reach the update server.", "No such host is known.", 0, "", false),
            "old" => new Updater(Phase.Ready, "This launcher is too old for the latest build.", "Download it.", 0, "", true, true),
            "downloading" => new Updater(Phase.Downloading, "Updating to Build 4…", "212 MB of 486 MB", 0.44, "", false),
            _ => new Updater(Phase.Ready, "Up to date", "Build 2", 1, "", true),
        };
        var window = Open(updater);
        Assert.Equal(track, Find<ProgressTrack>(window).IsVisible);
        Assert.Equal(page, Find<Link>(window, l => l.Text == "Open the download page").IsVisible);
        Assert.Equal(again, Find<Link>(window, l => l.Text == "Try again").IsVisible);
        Assert.Equal(play, Find<PlayButton>(window).Enabled);
        var status = Find<TextBlock>(window, t => t.Text == updater.Status);
        // Only the failed state expects Look.Bad; every other state expects the status in the
        // plain Look.Text colour.
        Assert.Equal(bad ? Look.Bad : Look.Text, ((ISolidColorBrush)status.Foreground!).Color);
    }

    [AvaloniaFact]
    public void NotesReadTheWritersGrammar()
    {
        var notes = new Notes();
        // The text yields four children, in order: the heading, the top bullet, the nested bullet
        // and the plain line.
        notes.Show("## Build **2**\n\n- **Gold** and [a link](#x) here\n  - deeper\nplain `code`\n# not a heading\n");

        Assert.Equal(4, notes.Children.Count);
        var heading = (TextBlock)notes.Children[0];
        Assert.Equal(("Build 2", Look.Gold), (heading.Text, ((ISolidColorBrush)heading.Foreground!).Color));

        // Bullet returns a row's marker, its left indent and the joined text of its runs, so one
        // tuple compares all three.
        static (string, double, string) Bullet(Control grid) => (((TextBlock)((Grid)grid).Children[0]).Text!,
            grid.Margin.Left, string.Concat(((TextBlock)((Grid)grid).Children[1]).Inlines!.OfType<Run>().Select(r => r.Text)));
        Assert.Equal(("•", 0d, "Gold and a link here"), Bullet(notes.Children[1]));
        Assert.Equal(("–", 14d, "deeper"), Bullet(notes.Children[2]));
        var runs = ((TextBlock)((Grid)notes.Children[1]).Children[1]).Inlines!.OfType<Run>()
            .Select(r => (r.Text, ((ISolidColorBrush)r.Foreground!).Color));
        // Bold text becomes its own run in gold; the link keeps only its words, in the plain text
        // colour.
        Assert.Equal([("Gold", Look.Gold), (" and a link here", Look.Text)], runs);
        Assert.Equal("plain code", ((TextBlock)notes.Children[3]).Inlines!.OfType<Run>().Single().Text);

        // Input that is only whitespace leaves a single text block, and its text begins with the
        // placeholder message.
        notes.Show(" \n");
        Assert.StartsWith("News about the latest build", ((TextBlock)notes.Children.Single()).Text);
    }
}
