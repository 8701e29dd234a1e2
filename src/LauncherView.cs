/*
 * Builds the launcher window as a fixed 980 by 600 canvas of layers placed in absolute pixels, and
 * redraws its status controls from an Updater on demand. The constructor stacks the background
 * picture, two gradient shades, the title, the release-notes panel and a bottom action bar, then
 * calls Refresh once. Each later Refresh copies the updater's status, progress, detail, visibility
 * conditions and notes into those controls. ProgressTrack, PlayButton, Link and Scroller are
 * self-drawn controls used by that layout, and Notes turns a small subset of markdown into text
 * blocks shown inside the Scroller. Pressing Play asks the updater to start, and Played is raised
 * only when the updater accepts.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace LorraNix;

/// <summary>The launcher window's face: the background picture, the release notes
/// beside it, the update status and the play button.</summary>
internal sealed class LauncherView : Canvas
{
    /// <summary>
    /// Every layer below is placed in pixels against this size, so the bottom bar at y 484 with its
    /// 116-pixel height ends exactly at 600.
    /// </summary>
    public const double Wide = 980, High = 600;

    private readonly Updater _updater;
    /// <summary>
    /// Refresh sets this line's text, and turns it the Bad colour when the updater's phase is
    /// Failed.
    /// </summary>
    private readonly TextBlock _status = Look.Label("", Look.Body, 19, Look.Text);
    private readonly ProgressTrack _track = new() { Height = 10, HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly TextBlock _detail = Look.Label("", Look.Body, 15, Look.Muted);
    private readonly Link _page;
    private readonly Link _again;
    private readonly PlayButton _play;
    private readonly Notes _notes = new();
    /// <summary>
    /// Holds the notes text last handed to _notes, so Refresh rebuilds the notes panel only when
    /// the string differs. It starts null.
    /// </summary>
    private string? _notesShown;

    /// <summary>
    /// Raised after the updater accepts a Play request, and not raised when it refuses.
    /// </summary>
    public event Action? Played;

    public LauncherView(Updater updater)
    {
        _updater = updater;
        Width = Wide;
        Height = High;
        ClipToBounds = true;
        Background = Look.Brush(Look.Background);

        // ---------------------------------------------------------------- pictures

        try
        {
            // UniformToFill crops rather than stretches, so the picture fills the canvas whatever
            // its aspect.
            using var stream = AssetLoader.Open(new Uri("avares://LorraNix/Assets/background.jpg"));
            Children.Add(new Image
            {
                Source = new Bitmap(stream), Width = Wide, Height = High, Stretch = Stretch.UniformToFill
            });
        }
        catch (Exception)
        {
            // the flat colour still stands
        }

        // The title card sits on a darkened left side.
        Children.Add(Shade(Color.FromArgb(140, 0, 0, 0), Colors.Transparent,
            new Point(0, 0), new Point(0.45, 0.5)));
        // The second shade darkens the right half from its middle out to the edge, behind the
        // notes panel. Both shades are added after the picture, so they draw over it.
        Children.Add(Shade(Colors.Transparent, Color.FromArgb(115, 0, 0, 0),
            new Point(0.5, 0.5), new Point(1, 0.5)));

        // ------------------------------------------------------------------ title

        var logo = Look.Label("CYNOREL", Look.Title, 64, Look.Gold, true);
        // With zero offsets the shadow becomes a halo around the letters rather than a drop, which
        // keeps the gold title readable over the picture.
        logo.Effect = new DropShadowEffect { BlurRadius = 12, Color = Colors.Black, Opacity = 0.8, OffsetX = 0, OffsetY = 0 };
        var strap = Look.Label("The Realm of Wend", Look.Body, 20, Look.Text);
        strap.Effect = new DropShadowEffect { BlurRadius = 8, Color = Colors.Black, Opacity = 1, OffsetX = 0, OffsetY = 0 };
        Place(new StackPanel { Spacing = 2, Children = { logo, strap } }, 40, 44);

        // ------------------------------------------------------------------- news

        var heading = Look.Label("What's new", Look.Title, 20, Look.Gold, true);
        heading.Margin = new Thickness(0, 0, 0, 10);
        // Docking the heading to the top leaves the rest of the DockPanel to the Scroller, which
        // fills the remaining height of the 400-pixel panel.
        DockPanel.SetDock(heading, Dock.Top);
        var news = new Border
        {
            Width = 360, Height = 400, Padding = new Thickness(18), CornerRadius = new CornerRadius(8),
            Background = Look.Brush(Look.Panel, 0.94), BorderBrush = Look.Brush(Look.Edge, 0.9),
            BorderThickness = new Thickness(2),
            BoxShadow = new BoxShadows(new BoxShadow { Blur = 20, Color = Color.FromArgb(128, 0, 0, 0) })
        };
        news.Child = new DockPanel { Children = { heading, new Scroller { Child = _notes } } };
        // At x 580 with a width of 360, the panel leaves 40 pixels to the right edge, matching the
        // title's left margin.
        Place(news, 580, 40);

        // ----------------------------------------------------------------- action

        _status.TextWrapping = TextWrapping.NoWrap;
        // The status stays on one line: long text ends in an ellipsis instead of making the row
        // taller.
        _status.TextTrimming = TextTrimming.CharacterEllipsis;
        // The detail gets at most two lines at 430 pixels before trimming, so it can share its row
        // with the two links.
        _detail.MaxLines = 2;
        _detail.MaxWidth = 430;
        _detail.TextTrimming = TextTrimming.CharacterEllipsis;
        _page = new Link("Open the download page", updater.OpenUpdatePage);
        // Check runs on the thread pool, so the window stays responsive while it works.
        _again = new Link("Try again", () => Task.Run(updater.Check));
        // The button calls back into Play below, which goes through the updater before Played is
        // raised.
        _play = new PlayButton(Play);

        var lines = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Center, Children =
        {
            _status, _track,
            new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 14,
                Children = { _detail, _page, _again }
            }
        }};

        // The bar spans the full width, with its gradient running from the panel colour at 96%
        // opacity down to the background colour at 98%. Its grid gives the status lines all the
        // width left after a 24-pixel gap and the play button's own 210 pixels.
        var bar = new Border
        {
            Width = Wide, Height = 116, Padding = new Thickness(40, 0),
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Faded(Look.Panel, 0.96), 0), new GradientStop(Faded(Look.Background, 0.98), 1) }
            },
            BorderBrush = Look.Brush(Look.Edge, 0.85), BorderThickness = new Thickness(0, 2, 0, 0),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,24,Auto"),
                Children = { lines, Column(_play, 2) }
            }
        };
        Place(bar, 0, 484);

        // This first pass makes the controls reflect the updater from the start.
        Refresh();
    }

    /// <summary>
    /// Copies the updater's current state into every control. Nothing here listens for changes, so
    /// Refresh must be called again whenever the updater's state moves on.
    /// </summary>
    public void Refresh()
    {
        var state = _updater;
        _status.Text = state.Status;
        _status.Foreground = Look.Brush(state.Phase == Phase.Failed ? Look.Bad : Look.Text);
        // The bar shows only while checking or downloading.
        _track.IsVisible = state.Phase is Phase.Checking or Phase.Downloading;
        _track.Value = state.Progress;
        _detail.Text = state.Detail;
        _detail.IsVisible = state.Detail.Length > 0;
        // The download-page link shows when a new launcher is needed, or when the update failed
        // and no build is installed to fall back on.
        _page.IsVisible = state.NewLauncherNeeded || (state.Phase == Phase.Failed && state.InstalledBuild is null);
        // Try again shows on failure, and also whenever the status text begins with one of these
        // two phrases, whatever the phase.
        _again.IsVisible = state.Phase == Phase.Failed || state.Status.StartsWith("The update didn't")
            || state.Status.StartsWith("Couldn't");
        // Play needs both the updater's CanPlay flag and the Ready phase.
        _play.Enabled = state.CanPlay && state.Phase == Phase.Ready;
        // Strings compare by value here, so an identical notes text skips clearing and rebuilding
        // the panel.
        if (state.Notes != _notesShown)
        {
            _notesShown = state.Notes;
            _notes.Show(state.Notes);
        }
    }

    /// <summary>
    /// Asks the updater to start the game. On success, Played is raised. Otherwise the view redraws
    /// from the updater's current state, so any new status shows.
    /// </summary>
    public void Play()
    {
        if (_updater.Play())
            Played?.Invoke();
        else
            Refresh();
    }

    /// <summary>
    /// Positions a control by its top-left corner on this canvas and adds it above everything added
    /// earlier.
    /// </summary>
    private void Place(Control control, double x, double y)
    {
        Canvas.SetLeft(control, x);
        Canvas.SetTop(control, y);
        Children.Add(control);
    }

    /// <summary>
    /// Sets the grid column and returns the same control, so the call can sit inline in a Children
    /// initializer.
    /// </summary>
    private static Control Column(Control control, int column)
    {
        Grid.SetColumn(control, column);
        return control;
    }

    /// <summary>
    /// Only the alpha channel changes: opacity 0.96 gives (byte)244.8, which is 244.
    /// </summary>
    private static Color Faded(Color colour, double opacity)
        => Color.FromArgb((byte)(opacity * 255), colour.R, colour.G, colour.B);

    /// <summary>
    /// A full-canvas gradient overlay. Hit testing is off, so it never takes pointer input from the
    /// controls beneath it.
    /// </summary>
    private static Border Shade(Color from, Color to, Point start, Point end) => new()
    {
        Width = Wide, Height = High, IsHitTestVisible = false,
        Background = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(start, RelativeUnit.Relative),
            EndPoint = new RelativePoint(end, RelativeUnit.Relative),
            GradientStops = { new GradientStop(from, 0), new GradientStop(to, 1) }
        }
    };
}

/// <summary>A gold bar that fills as a measure of something.</summary>
internal sealed class ProgressTrack : Control
{
    /// <summary>
    /// The fill fraction. Values outside 0 to 1 are stored as given but clamped when drawn.
    /// </summary>
    private double _value;

    public double Value
    {
        get => _value;
        set
        {
            // Changes under 0.0005 skip the repaint, so progress reports that barely move don't
            // redraw.
            if (Math.Abs(_value - value) < 0.0005) return;
            _value = value;
            InvalidateVisual();
        }
    }

    public override void Render(DrawingContext context)
    {
        var whole = new Rect(Bounds.Size);
        // A radius of half the height gives fully rounded ends.
        var corner = whole.Height / 2;
        context.DrawRectangle(Look.Brush(Colors.Black, 0.55), null, whole, corner, corner);
        // The fill width is the fraction of the whole, but never less than the height, so an empty
        // bar still shows a round cap. At 400 by 10, a value of 0.25 gives 100 and a value of 0
        // gives 10.
        var filled = new Rect(0, 0, Math.Max(whole.Height, whole.Width * Math.Clamp(_value, 0, 1)), whole.Height);
        context.DrawRectangle(new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
            GradientStops = { new GradientStop(Look.Gold, 0), new GradientStop(Color.Parse("#B8863A"), 1) }
        }, null, filled, corner, corner);
        // Deflating by half the 1-pixel pen keeps the outline inside the bounds rather than half
        // clipped.
        context.DrawRectangle(null, new Pen(Look.Brush(Look.Edge, 0.7), 1), whole.Deflate(0.5), corner, corner);
    }
}

/// <summary>The button that starts the game.</summary>
internal sealed class PlayButton : Control
{
    private readonly Action _pressed;
    /// <summary>
    /// _over is true while the pointer is inside. _down is true from a press until release or exit.
    /// </summary>
    private bool _enabled, _over, _down;

    public PlayButton(Action pressed)
    {
        _pressed = pressed;
        Width = 210;
        Height = 64;
        VerticalAlignment = VerticalAlignment.Center;
    }

    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            // The hand cursor appears only when pressing would do something.
            Cursor = value ? new Cursor(StandardCursorType.Hand) : Cursor.Default;
            InvalidateVisual();
        }
    }

    /// <summary>A gold face over the whole button: dimmed until it may play, lighter under the
    /// pointer, and turned over, with the word a pixel lower, while held.</summary>
    public override void Render(DrawingContext context)
    {
        var whole = new Rect(Bounds.Size);
        // The hover and held looks apply only when enabled, and held also needs the pointer still
        // over the button.
        var lit = _enabled && _over;
        var held = lit && _down;
        var top = lit && !held ? Color.Parse("#F0CD7E") : Look.Gold;
        var bottom = Color.Parse("#B8863A");
        // A disabled button draws its whole face at 40% opacity.
        using (context.PushOpacity(_enabled ? 1 : 0.4))
        {
            context.DrawRectangle(new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops = { new GradientStop(held ? bottom : top, 0), new GradientStop(held ? top : bottom, 1) }
            }, new Pen(Look.Brush(Look.Edge), 2), whole.Deflate(1), 8, 8);
            var word = new FormattedText("Play", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(Look.Title, FontStyle.Normal, FontWeight.Bold), 26, Look.Brush(Look.Background));
            // The word is centred from its measured size and shifted down one pixel while held.
            context.DrawText(word, new Point((whole.Width - word.Width) / 2, (whole.Height - word.Height) / 2 + (held ? 1 : 0)));
        }
    }

    protected override void OnPointerEntered(PointerEventArgs e) { _over = true; InvalidateVisual(); }

    /// <summary>
    /// Leaving clears the pressed state too, so dragging off the button and releasing elsewhere
    /// does not fire.
    /// </summary>
    protected override void OnPointerExited(PointerEventArgs e) { _over = _down = false; InvalidateVisual(); }

    protected override void OnPointerPressed(PointerPressedEventArgs e) { _down = true; InvalidateVisual(); }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        // Fires only for a press that began on the button and ended over it while enabled. The
        // state is reset and repainted before the callback runs.
        var fire = _down && _over && _enabled;
        _down = false;
        InvalidateVisual();
        if (fire) _pressed();
    }
}

/// <summary>A text button.</summary>
internal sealed class Link : TextBlock
{
    private readonly Action _clicked;

    public Link(string text, Action clicked)
    {
        _clicked = clicked;
        Text = text;
        FontFamily = Look.Body;
        FontSize = 15;
        Foreground = Look.Brush(Look.Gold);
        // A transparent background lets the whole text box take pointer events, not just the
        // glyphs.
        Background = Brushes.Transparent;
        Cursor = new Cursor(StandardCursorType.Hand);
        VerticalAlignment = VerticalAlignment.Top;
    }

    /// <summary>
    /// The underline shows only while hovered.
    /// </summary>
    protected override void OnPointerEntered(PointerEventArgs e) => TextDecorations = Avalonia.Media.TextDecorations.Underline;

    protected override void OnPointerExited(PointerEventArgs e) => TextDecorations = null;

    protected override void OnPointerReleased(PointerReleasedEventArgs e) => _clicked();
}

/// <summary>The release notes, drawn with just the grammar the writer uses:
/// "## headings", "- bullets" (one level deeper when indented), and gold **emphasis**.</summary>
internal sealed class Notes : StackPanel
{
    public Notes() => Spacing = 7;

    /// <summary>
    /// Rebuilds the panel from scratch on every call. Blank or whitespace-only text shows a
    /// placeholder instead.
    /// </summary>
    public void Show(string markdown)
    {
        Children.Clear();
        if (markdown.Trim().Length == 0)
        {
            Children.Add(Look.Label("News about the latest build shows here once the launcher has checked for updates.",
                Look.Body, 15, Look.Muted));
            return;
        }

        // Carriage returns are dropped first, so both line-ending styles split the same way.
        foreach (var raw in markdown.Replace("\r", "").Split('\n'))
        {
            var line = raw.TrimStart(' ');
            // Headings must start in the first column, because the prefix is checked on the
            // untrimmed line.
            if (raw.StartsWith("## "))
            {
                var title = Look.Label(Plain(raw[3..]), Look.Title, 15, Look.Gold, true);
                // A heading gets 8 pixels of space above it unless it is the first child.
                title.Margin = new Thickness(0, Children.Count > 0 ? 8 : 0, 0, 0);
                Children.Add(title);
            }
            else if (line.StartsWith("- "))
            {
                // Two leading spaces make one level: "  - x" is level 1, with a dash and a
                // 14-pixel indent, "    - x" is level 2 at 28, and " - x" stays level 0 with a
                // dot.
                var level = (raw.Length - line.Length) / 2;
                var bullet = Look.Label(level > 0 ? "–" : "•", Look.Body, 14, Look.Gold);
                var text = Inline(line[2..]);
                Grid.SetColumn(text, 1);
                Children.Add(new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    Margin = new Thickness(level * 14, 0, 0, 0),
                    Children = { bullet, text }
                });
                // This puts six pixels between the marker and the text.
                text.Margin = new Thickness(6, 0, 0, 0);
            }
            else if (line.Length > 0 && !raw.StartsWith('#'))
            {
                // Other non-empty lines become paragraphs. Lines starting with '#' in the first
                // column, such as "# x" or "### x", are dropped, and blank lines add nothing.
                Children.Add(Inline(line));
            }
        }
    }

    /// <summary>Body text, with **emphasis** in gold and [links](urls) as plain words.</summary>
    private static TextBlock Inline(string text)
    {
        var block = Look.Label("", Look.Body, 14, Look.Text);
        // Splitting on ** makes every odd-index piece emphasis: "a **b** c" gives "a ", "b" and "
        // c", with only b in gold.
        var parts = Links(text).Split("**");
        var gold = false;
        foreach (var part in parts)
        {
            var span = Plain(part);
            if (span.Length > 0)
                block.Inlines!.Add(new Run(span) { Foreground = Look.Brush(gold ? Look.Gold : Look.Text) });
            // The flag flips even for empty pieces, so "**b**" still colours b, since its first
            // piece is empty and skipped.
            gold = !gold;
        }

        return block;
    }

    /// <summary>[text](url) -> text.</summary>
    private static string Links(string text)
    {
        while (true)
        {
            // Each pass removes one link, so "[site](u) now" becomes "site now". The loop ends
            // once no [ is followed by ]( and then ).
            var open = text.IndexOf('[');
            var split = open < 0 ? -1 : text.IndexOf("](", open, StringComparison.Ordinal);
            var close = split < 0 ? -1 : text.IndexOf(')', split);
            if (close < 0) return text;
            text = text[..open] + text[(open + 1)..split] + text[(close + 1)..];
        }
    }

    /// <summary>
    /// Strips emphasis and code marks left in a piece, single asterisks included.
    /// </summary>
    private static string Plain(string text) => text.Replace("**", "").Replace("`", "").Replace("*", "");
}

/// <summary>Scrolling with the wheel, a drag, or a click on the track, with a thin gold bar.</summary>
internal sealed class Scroller : Decorator
{
    /// <summary>
    /// Bar is the drawn track width. Gutter is the strip reserved at the right for it, and the only
    /// place where presses start a drag.
    /// </summary>
    private const double Bar = 4, Gutter = 10;
    /// <summary>
    /// _offset is how far the content is scrolled up. _most is the largest allowed offset,
    /// recomputed on each arrange.
    /// </summary>
    private double _offset, _most;
    /// <summary>
    /// The pointer's distance below the thumb's top while dragging, or NaN when no drag is under
    /// way.
    /// </summary>
    private double _grabbed = double.NaN;

    public Scroller() => ClipToBounds = true;

    protected override Size MeasureOverride(Size available)
    {
        // The child gets the width minus the gutter and unlimited height, so its desired height is
        // its full content height.
        Child?.Measure(new Size(Math.Max(0, available.Width - Gutter), double.PositiveInfinity));
        var want = Child?.DesiredSize ?? default;
        return new Size(double.IsInfinity(available.Width) ? want.Width + Gutter : available.Width,
            double.IsInfinity(available.Height) ? want.Height : available.Height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        var height = Child?.DesiredSize.Height ?? 0;
        // Content taller than the viewport overflows by _most pixels. A shorter child gives 0, and
        // no bar is drawn.
        _most = Math.Max(0, height - final.Height);
        // Re-clamps the offset in case the content has shrunk, for example after new notes.
        _offset = Math.Clamp(_offset, 0, _most);
        // The child is shifted up by the offset and given at least the viewport's height.
        // ClipToBounds hides whatever falls outside.
        Child?.Arrange(new Rect(0, -_offset, Math.Max(0, final.Width - Gutter), Math.Max(height, final.Height)));
        return final;
    }

    /// <summary>Where the thumb is and how tall, in pixels along the track.</summary>
    private (double Top, double Height) Thumb()
    {
        var size = Bounds.Height;
        // The thumb length is the visible share of the track, floored at 24. A 300-pixel view over
        // 600 of content (_most 300) gives 150, and its top runs from 0 to 150 as the offset goes
        // from 0 to 300.
        var height = Math.Max(24, size * size / (size + _most));
        return (_most > 0 ? (size - height) * _offset / _most : 0, height);
    }

    public override void Render(DrawingContext context)
    {
        // A transparent fill makes the whole area hit-testable, so wheel turns and presses land
        // even between lines of text.
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        if (_most <= 0) return;
        var right = Bounds.Width - Bar;
        context.DrawRectangle(Look.Brush(Colors.Black, 0.35), null,
            new Rect(right, 0, Bar, Bounds.Height), Bar / 2, Bar / 2);
        var (top, height) = Thumb();
        context.DrawRectangle(Look.Brush(Look.Edge, 0.85), null, new Rect(right, top, Bar, height), Bar / 2, Bar / 2);
    }

    private void ScrollTo(double offset)
    {
        var pulled = Math.Clamp(offset, 0, _most);
        // Moves under a hundredth of a pixel are ignored. Real moves re-arrange the child and
        // repaint the thumb.
        if (Math.Abs(pulled - _offset) < 0.01) return;
        _offset = pulled;
        InvalidateArrange();
        InvalidateVisual();
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        // Each wheel step moves 48 pixels, and a positive Y delta scrolls back toward the top.
        ScrollTo(_offset - e.Delta.Y * 48);
        e.Handled = true;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        var point = e.GetPosition(this);
        // Presses left of the gutter, or when there is nothing to scroll, pass through.
        if (_most <= 0 || point.X < Bounds.Width - Gutter) return;
        var (top, height) = Thumb();
        if (point.Y < top || point.Y > top + height)
            ScrollTo((point.Y - height / 2) / (Bounds.Height - height) * _most);
        // The grab point is taken from the thumb after any jump, so in that example the thumb's
        // top is 125 and the grab point is 75. Capture keeps moves coming if the pointer leaves.
        _grabbed = point.Y - Thumb().Top;
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        if (double.IsNaN(_grabbed)) return;
        var height = Thumb().Height;
        if (Bounds.Height > height)
            ScrollTo((e.GetPosition(this).Y - _grabbed) / (Bounds.Height - height) * _most);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        if (double.IsNaN(_grabbed)) return;
        _grabbed = double.NaN;
        e.Pointer.Capture(null);
    }
}
