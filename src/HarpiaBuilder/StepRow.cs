using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace HarpiaBuilder;

// One step of the build page's list (StageList): a numbered disc with a line
// down to the next step, the step's label, a small line under it and the
// time the step took. Built in code like SetStep's pill, from the theme.
sealed class StepRow
{
    private readonly string number;
    private readonly Grid mark = new() { Width = 24, Height = 24 };
    private readonly Rectangle? line;
    private readonly TextBlock label, small, time;
    private readonly Stopwatch clock = new();

    // What MainWindow adds to StageList.
    public FrameworkElement Root { get; }

    public StepRow(int number, string label, bool last)
    {
        this.number = number.ToString();
        this.label = new TextBlock { Text = label, Style = Find<Style>("Note"), TextWrapping = TextWrapping.Wrap };
        small = new TextBlock
        {
            Style = Find<Style>("Faint"), Margin = new Thickness(0, 2, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis, Visibility = Visibility.Collapsed,
        };
        time = new TextBlock
        {
            Style = Find<Style>("Faint"), FontFamily = Find<FontFamily>("Mono"),
            Margin = new Thickness(12, 4, 4, 0),
        };

        // The disc, and under it the line that joins it to the next step.
        var left = new Grid();
        left.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        left.RowDefinitions.Add(new RowDefinition());
        left.Children.Add(mark);
        if (!last)
        {
            line = new Rectangle { Width = 2, RadiusX = 1, RadiusY = 1, Margin = new Thickness(0, 4, 0, 4) };
            Grid.SetRow(line, 1);
            left.Children.Add(line);
        }

        var text = new StackPanel { Margin = new Thickness(12, 2, 0, last ? 4 : 14) };
        text.Children.Add(this.label);
        text.Children.Add(small);

        var root = new Grid { Margin = new Thickness(8, 6, 8, 0) };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(text, 1);
        Grid.SetColumn(time, 2);
        root.Children.Add(left);
        root.Children.Add(text);
        root.Children.Add(time);
        Root = root;

        // Not started yet: a faint ring with the step's number.
        Draw(Number("InkFaint"), "InkFaint", null, "InkFaint", false);
    }

    // The step is under way: a gold ring, and its own clock from zero.
    public void Begin()
    {
        Draw(Number("Brand"), "Brand", null, "Ink", true);
        clock.Restart();
        Tick();
    }

    // SetStep's green disc with a tick; the time it took stays shown
    // (a step that never began, as Ended marks them all, shows none).
    public void Done()
    {
        Draw(new Path
        {
            Data = Geometry.Parse("M0,4 L3.5,7.5 L10,0"), Stroke = Find<Brush>("Go"), StrokeThickness = 1.8,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        }, null, "GoSoft", "InkSoft", false);
        Stop();
    }

    // Where the build stopped: a cross in the theme's Bad.
    public void Stopped()
    {
        Draw(new Path
        {
            Data = Geometry.Parse("M0,0 L7,7 M7,0 L0,7"), Stroke = Find<Brush>("Bad"), StrokeThickness = 1.8,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        }, "Bad", null, "Ink", true);
        Stop();
    }

    // The small line under the label: a file count, a percentage, a note.
    public void Small(string text)
    {
        small.Text = text;
        small.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // Each second from MainWindow's clock: a running step shows its time.
    public void Tick()
    {
        if (clock.IsRunning) time.Text = Clock(clock.Elapsed);
    }

    private void Stop()
    {
        if (!clock.IsRunning) return;
        clock.Stop();
        time.Text = Clock(clock.Elapsed);
    }

    private void Draw(UIElement inside, string? ring, string? fill, string ink, bool bold)
    {
        mark.Children.Clear();
        mark.Children.Add(new Ellipse
        {
            Stroke = ring == null ? null : Find<Brush>(ring), StrokeThickness = 1.6,
            Fill = fill == null ? null : Find<Brush>(fill),
        });
        mark.Children.Add(inside);
        label.Foreground = Find<Brush>(ink);
        label.FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal;
        // the line on to the next step is green below a done step
        if (line != null) line.Fill = Find<Brush>(fill ?? "GlassLine");
    }

    private TextBlock Number(string ink) => new()
    {
        Text = number, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Find<Brush>(ink),
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
    };

    private static string Clock(TimeSpan t) => $"{(int)t.TotalMinutes}:{t.Seconds:00}";

    // StepRow is not an element, so the theme comes from the application.
    private static T Find<T>(string key) => (T)Application.Current.FindResource(key);
}
