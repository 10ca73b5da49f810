/*
 * Builds the main window's frame and holds the state that every page shares. The constructor lays
 * out a navigation column, the account line, the seven pages and a status line in root. Loaded
 * starts the map and the engine, fills the first data and starts the once-a-second poll; a failed
 * package check leaves the window usable with its message in the status line. Call, Cloud and Poll
 * reach the engine, and the small builders below (Btn, Txt, Card, Field and the rest) make the
 * controls that the pages are built from.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;

namespace Fendator;

public partial class MainWindow : Window
{
    static readonly string Version = typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "";
    static readonly string MapUrl = new Uri(Path.Combine(AppContext.BaseDirectory, "map", "index.html")).AbsoluteUri;
    JsonNode? state, config;
    EngineClient? engine;
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    readonly DispatcherTimer joystickTimer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    readonly WebView2 map = new();
    readonly Grid root = new();
    readonly FrameworkElement[] pages;
    readonly TextBlock accountStatus = new(), statusLine = new();
    int activePage;
    bool closing, closed, joystickBusy, authenticating, purchasing, mapReady, drawing;
    Vector joystickVector;

    public MainWindow()
    {
        Title = "小拾快跑"; Width = 1440; Height = 920; Background = Brush("#F4F7F5");
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) }); root.ColumnDefinitions.Add(new ColumnDefinition());
        var nav = Stack(); nav.Margin = new Thickness(16, 24, 8, 16); nav.Children.Add(Txt("小拾快跑", 20, "#42674F")); nav.Children.Add(Gap(20)); root.Children.Add(nav);
        // Row 0 shows the account, row 1 holds every page in one cell, row 2 is the status line.
        var content = new Grid { Margin = new Thickness(12, 16, 20, 12) }; Grid.SetColumn(content, 1); root.Children.Add(content);
        foreach (var height in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto }) content.RowDefinitions.Add(new RowDefinition { Height = height });
        accountStatus.Text = "尚未登录账号"; accountStatus.HorizontalAlignment = HorizontalAlignment.Right; accountStatus.Margin = new Thickness(0, 0, 0, 10); content.Children.Add(accountStatus);
        // The order is the one RunSelfCheck walks through: 0 is the route workspace.
        pages = [BuildRoute(), AccountPage(), PlanPage(), OrderPage(), SupportPage(), SettingsPage(), AboutPage()];
        string[] names = ["路线", "账号", "套餐", "订单", "客服", "设置", "关于"];
        for (var i = 0; i < pages.Length; i++)
        {
            var index = i; var button = Btn(names[i], () => { Navigate(index); return Task.CompletedTask; }, false); button.HorizontalAlignment = HorizontalAlignment.Stretch; nav.Children.Add(button);
            Grid.SetRow(pages[i], 1); content.Children.Add(pages[i]);
        }
        statusLine.Margin = new Thickness(0, 10, 0, 0); statusLine.TextWrapping = TextWrapping.Wrap; Grid.SetRow(statusLine, 2); content.Children.Add(statusLine);
        Content = root; Navigate(0);
        Loaded += async (_, _) => await Begin();
    }

    /// <summary>
    /// A package check that fails throws from the EngineClient constructor; its message stays in
    /// the status line and nothing that needs the engine starts.
    /// </summary>
    async Task Begin()
    {
        _ = InitMap();
        try { engine = new EngineClient(); }
        catch (Exception ex) { Status(ex.Message, true); return; }
        engine.Activated += () => Dispatcher.InvokeAsync(() => InstanceCommand("activate", 0));
        // Each step reports its own failure, so one failing call does not skip the others.
        foreach (var step in new Func<Task>[] { Startup, RefreshDevices, Poll })
            try { await step(); } catch (Exception ex) { Status(ex.Message, true); }
        timer.Tick += async (_, _) => { try { await Poll(); } catch (Exception ex) { Status(ex.Message, true); } };
        timer.Start();
        var check = Array.IndexOf(App.Args, "--self-check");
        if (check >= 0 && check + 1 < App.Args.Length) await RunSelfCheck(App.Args[check + 1]);
    }

    void Navigate(int index)
    {
        for (var i = 0; i < pages.Length; i++) pages[i].Visibility = i == index ? Visibility.Visible : Visibility.Collapsed;
        activePage = index;
    }

    async Task<JsonNode?> Call(string op, object? args = null) => engine == null ? throw new InvalidOperationException("设备引擎尚未启动") : await engine.Call(op, args);
    Task<JsonNode?> Cloud(string method, string path, object? body = null) => Call("cloud", new { method, path, body });
    async Task Poll() => ApplyState(await Call("state"));

    void Status(string text, bool error = false) { statusLine.Text = text; statusLine.Foreground = Brush(error ? "#B2443A" : "#5E6B64"); }
    bool Confirm(string text) => MessageBox.Show(this, text, Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    void Details(string title, JsonNode? node)
    {
        var text = node?.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }) ?? "null";
        new Window { Title = title, Owner = this, Width = 560, Height = 420, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = new TextBox { Text = text, IsReadOnly = true, FontFamily = new FontFamily("Consolas"), VerticalScrollBarVisibility = ScrollBarVisibility.Auto } }.ShowDialog();
    }
    static void OpenUrl(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>
    /// One item a row, showing its title (else its name) and its status; the row itself is kept in
    /// Tag for the buttons that act on the chosen item.
    /// </summary>
    static void ListRows(ListBox list, JsonArray rows)
    {
        list.Items.Clear();
        foreach (var row in rows) list.Items.Add(new ListBoxItem { Content = $"{JsonExtensions.GetString(row, "title", JsonExtensions.GetString(row, "name"))}  ·  {JsonExtensions.GetString(row, "status")}", Tag = row, Padding = new Thickness(6) });
    }

    /// <summary>
    /// Every button runs its action through here, so a thrown message always reaches the status line.
    /// </summary>
    Button Btn(string text, Func<Task> action, bool primary)
    {
        var button = new Button { Content = text, MinHeight = 34, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 8, 8), Background = Brush(primary ? "#42674F" : "#FFFFFF"), Foreground = Brush(primary ? "#FFFFFF" : "#24343B"), BorderBrush = Brush("#D5DED8") };
        button.Click += async (_, _) => { try { await action(); } catch (Exception ex) { Status(ex.Message, true); } };
        return button;
    }
    static TextBlock Txt(string text, double size, string color) => new() { Text = text, FontSize = size, Foreground = Brush(color), TextWrapping = TextWrapping.Wrap };
    static SolidColorBrush Brush(string color) => new((Color)ColorConverter.ConvertFromString(color));
    static StackPanel Stack() => new();
    static WrapPanel Row(Panel panel) { var row = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) }; panel.Children.Add(row); return row; }
    static FrameworkElement Gap(double height) => new Border { Height = height };
    static Border Card(UIElement child, Thickness? padding = null) => new() { Child = child, Padding = padding ?? new Thickness(20), Background = Brush("#FFFFFF"), BorderBrush = Brush("#E6ECE7"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10) };
    static StackPanel CardStack(string title) { var stack = Stack(); stack.Children.Add(Txt(title, 16, "#24343B")); stack.Children.Add(Gap(10)); return stack; }
    static TextBox Field(Panel panel, string label, string text)
    {
        panel.Children.Add(Txt(label, 11, "#87938C"));
        var box = new TextBox { Text = text, MinHeight = 30, Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 3, 0, 8) };
        panel.Children.Add(box); return box;
    }
    static ComboBox Choice(Panel panel, string label, string[] items)
    {
        panel.Children.Add(Txt(label, 11, "#87938C"));
        var box = new ComboBox { ItemsSource = items, SelectedIndex = 0, MinHeight = 30, Margin = new Thickness(0, 3, 0, 8) };
        panel.Children.Add(box); return box;
    }
    static CheckBox Check(Panel panel, string label, bool isChecked) { var box = new CheckBox { Content = label, IsChecked = isChecked, Margin = new Thickness(0, 4, 0, 8) }; panel.Children.Add(box); return box; }
    static ScrollViewer Scroll(UIElement element) => new() { Content = element, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    static double Number(TextBox box) => double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : throw new InvalidOperationException($"“{box.Text}”不是有效的数字");
}
