/*
 * Builds the route page of the main window, keeps its controls in step with state snapshots, and
 * hosts the map in a locked-down WebView2. BuildRoute creates the layout once and assigns the
 * fields that other members read, such as search, drawButton, speed, lng, lat and taskControls. It
 * also wires buttons to Call, MapCommand and the route helpers, and starts the joystick timer.
 * ApplyState takes each JSON snapshot, stores it in state, and enables or disables the start, task
 * and device controls to match. InitMap links the map page back through web messages: "ready" sets
 * mapReady and triggers the first RenderRoute, "pick" adds points to the shared route list while
 * drawing, and "results" fill searchRows.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
namespace Fendator;

public partial class MainWindow
{
    /// <summary>
    /// A null snapshot is ignored, so the previous state and control states stay as they were.
    /// </summary>
    void ApplyState(JsonNode? value)
    {
        if (value == null) return;
        state = value;
        // Shows the nickname first, then the account, then a not-logged-in placeholder when both
        // are missing.
        accountStatus.Text = JsonExtensions.GetString(value["user"], "nickname", JsonExtensions.GetString(value["user"], "account", "尚未登录账号"));
        var task = value["task"];
        var elapsed = JsonExtensions.GetNumber(task, "run_seconds", 0);
        // Picks the status text in priority order: paused because mileage is exhausted, then
        // running inside the free window [mileage_free_from, mileage_free_until), then the device
        // message. The defaults of +∞ and 0 make the window empty when either field is missing.
        // For example, run_seconds 120 with from 100 and until 300 shows the free-mileage text.
        deviceStatus.Text = JsonExtensions.GetString(task, "status", "") == "PAUSED" && JsonExtensions.GetString(task, "pause_reason", "") == "mileage_exhausted" ? "可用里程已用完，补充里程后可继续" : JsonExtensions.GetString(task, "status", "") == "RUNNING" && elapsed >= JsonExtensions.GetNumber(task, "mileage_free_from", double.PositiveInfinity) && elapsed < JsonExtensions.GetNumber(task, "mileage_free_until", 0) ? "模拟继续 · 免扣里程中" : JsonExtensions.GetString(value["device"], "message", "请通过 USB 连接 iPhone");
        // A task counts only as a non-empty object, so both null and {} mean there is no task.
        var hasTask = task is JsonObject o && o.Count > 0;
        // Start needs no task, a connected device and a non-empty user object. startControl is
        // null until BuildRoute has run.
        if (startControl != null) startControl.IsEnabled = !hasTask && JsonExtensions.GetBool(value["device"], "connected") && value["user"] is JsonObject u && u.Count > 0;
        // Pause needs RUNNING and resume needs PAUSED; any other action, such as stop, only needs
        // a task to exist.
        foreach (var (action, control) in taskControls)
            control.IsEnabled = action == "pause" ? JsonExtensions.GetString(value["task"], "status", "") == "RUNNING" : action == "resume" ? JsonExtensions.GetString(value["task"], "status", "") == "PAUSED" : hasTask;
        // The device picker is locked while connected, so the selection cannot change under an
        // open connection.
        deviceBox.IsEnabled = !JsonExtensions.GetBool(value["device"], "connected");
        if (connectControl != null)
            connectControl.Content = JsonExtensions.GetBool(value["device"], "connected") ? "断开连接" : "连接设备";
        // Not awaited; the map cursor moves only when the device reports its point as an array.
        if (value["device"]?["point"] is JsonArray p) _ = MapCommand("cursor", p);
    }

    /// <summary>
    /// Each call adds another Tick handler to joystickTimer and reassigns the shared control
    /// fields, so the page is built once per window.
    /// </summary>
    FrameworkElement BuildRoute()
    {
        // Three rows: the device card, the stat cards, and the map plus side panel, which fills
        // the rest.
        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition());
        var deviceBar = new Grid();
        deviceBar.ColumnDefinitions.Add(new ColumnDefinition());
        deviceBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var deviceInfo = Stack();
        var deviceHeader = new WrapPanel();
        deviceHeader.Children.Add(Txt("设备连接", 13, "#24343B"));
        var developerModeButton = Btn("开启开发者模式", EnableDeveloperModeAsync, false); developerModeButton.FontSize = 11; developerModeButton.MinHeight = 28; developerModeButton.Padding = new Thickness(8, 4, 8, 4); developerModeButton.Margin = new Thickness(10, -4, 0, 0);
        deviceHeader.Children.Add(developerModeButton);
        deviceInfo.Children.Add(deviceHeader);
        deviceStatus.Text = "请通过 USB 连接 iPhone，解锁并确认信任"; deviceStatus.FontSize = 11; deviceStatus.Foreground = Brush("#829086"); deviceStatus.Margin = new Thickness(0, 5, 0, 0);
        deviceInfo.Children.Add(deviceStatus); deviceBar.Children.Add(deviceInfo);
        var deviceControls = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        deviceBox.Width = 180; deviceBox.Margin = new Thickness(0, 0, 10, 0);
        deviceControls.Children.Add(deviceBox); deviceControls.Children.Add(Btn("刷新", RefreshDevices, false));
        connectControl = Btn("连接设备", ToggleConnectionAsync, true);
        deviceControls.Children.Add(connectControl);
        deviceControls.Children.Add(Btn("恢复定位", async () => {
            await Call("restore", null);
            Status("恢复请求已处理，请保持连接并在手机地图确认实际位置", false);
        }, false));
        Grid.SetColumn(deviceControls, 1); deviceBar.Children.Add(deviceControls);
        var deviceCard = Card(deviceBar, new Thickness(18, 12, 12, 6)); deviceCard.Margin = new Thickness(0, 0, 0, 16); layout.Children.Add(deviceCard);

        var cards = new Grid { Margin = new Thickness(0, 0, 0, 16) }; for (var i = 0; i < 3; i++) cards.ColumnDefinitions.Add(new ColumnDefinition());
        // pointCount and distanceLabel are shared fields that UpdateRouteStats rewrites; the third
        // value is fixed text.
        var values = new[] { pointCount, distanceLabel, new TextBlock { Text = "百度地图" } }; var labels = new[] { "路线坐标点", "预计路线距离", "地图服务" };
        for (var i = 0; i < 3; i++)
        {
            var c = Stack(); c.Children.Add(Txt(labels[i], 10, "#87938C")); values[i].FontSize = 19; values[i].FontWeight = FontWeights.SemiBold; values[i].Margin = new Thickness(0, 4, 0, 0); c.Children.Add(values[i]);
            // Only the first two cards get a right margin of 12, so the last one lines up with the
            // edge.
            var stat = Card(c, new Thickness(18, 12, 18, 12)); stat.Margin = new Thickness(0, 0, i < 2 ? 12 : 0, 0); Grid.SetColumn(stat, i); cards.Children.Add(stat);
        }
        Grid.SetRow(cards, 1); layout.Children.Add(cards);
        // Runs once the labels exist so they show the current route at once.
        UpdateRouteStats();
        var body = new Grid(); body.ColumnDefinitions.Add(new ColumnDefinition()); body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) }); Grid.SetRow(body, 2); layout.Children.Add(body);
        var mapStack = new Grid(); mapStack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); mapStack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); mapStack.RowDefinitions.Add(new RowDefinition()); mapStack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var searchBar = new Grid(); searchBar.ColumnDefinitions.Add(new ColumnDefinition()); searchBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        search = new TextBox { Height = 42, ToolTip = "搜索地点、道路或地标", Margin = new Thickness(0, 0, 8, 10) };
        // Enter sends the same search command as the button.
        search.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await MapCommand("search", search.Text); };
        searchBar.Children.Add(search); var searchButton = Btn("搜索地点", async () => await MapCommand("search", search.Text), false); Grid.SetColumn(searchButton, 1); searchBar.Children.Add(searchButton); mapStack.Children.Add(searchBar);
        var tools = new WrapPanel();
        // Toggles drawing mode; while it is on, "pick" messages from the map are added to route.
        // The route is re-rendered so the map reflects the new mode.
        drawButton = Btn("绘制路线", async () => { drawing = !drawing; drawButton.Content = drawing ? "完成绘制" : "绘制路线"; await RenderRoute(); }, true); tools.Children.Add(drawButton);
        tools.Children.Add(Btn("撤销", Undo, false));
        // Asks for confirmation only when the route has points. It also clears routeId and the
        // cloud flag so a later save is not tied to the old route.
        tools.Children.Add(Btn("清空", async () => { if (route.Count > 0 && !Confirm("清空当前未保存路线？")) return; route.Clear(); routeId = ""; routeIsCloud = false; await RenderRoute(); }, false));
        tools.Children.Add(Btn("适应路线", async () => await MapCommand("fit", null), false));
        tools.Children.Add(Btn("切换底图", async () => await MapCommand("layer", null), false));
        tools.Children.Add(Btn("路线库", RouteLibrary, false));
        tools.Children.Add(Btn("保存路线", SaveLocal, false));
        Grid.SetRow(tools, 1); mapStack.Children.Add(tools);
        map.MinHeight = 220; mapStack.Children.Add(map); Grid.SetRow(map, 2);
        mapStatus.Text = "正在连接百度地图…"; mapStatus.FontSize = 11; mapStatus.Foreground = Brush("#829086"); mapStatus.Margin = new Thickness(0, 9, 0, 0);
        Grid.SetRow(mapStatus, 3); mapStack.Children.Add(mapStatus);
        var mapCard = Card(mapStack, new Thickness(14)); mapCard.Margin = new Thickness(0, 0, 16, 0); body.Children.Add(mapCard);

        var panel = Stack();
        routeName = Field(panel, "路线名称", "我的路线"); mode = Choice(panel, "模拟模式", ["路线模拟", "自由定位"]);
        speed = Field(panel, "速度 · 米/秒", "3.8"); loops = Field(panel, "循环次数", "10");
        // Presets only write text into the speed box; the value is parsed when it is used.
        var presets = Row(panel); foreach (var (name, value) in new[] { ("步行", "1.35"), ("跑步", "3.3"), ("骑行", "4.2") }) presets.Children.Add(Btn(name, () => { speed.Text = value; return Task.CompletedTask; }, false));
        closedRoute = Check(panel, "闭合路线", false); fluctuation = Check(panel, "启用速度浮动", true);
        // Stays disabled until ApplyState sees a logged-in user and a connected device.
        var start = Btn("开始模拟  →", Start, true); startControl = start; start.IsEnabled = false; start.HorizontalAlignment = HorizontalAlignment.Stretch; panel.Children.Add(start);
        var taskRow = Row(panel); foreach (var (text, action) in new[] { ("暂停", "pause"), ("继续", "resume"), ("结束", "stop") })
        { var taskButton = Btn(text, async () => { await Call("task_action", new { action }); await Poll(); }, false); taskButton.IsEnabled = false; taskControls[action] = taskButton; taskRow.Children.Add(taskButton); }
        Row(panel).Children.Add(Btn("接管账号任务", async () => await Call("adopt", null), false));
        panel.Children.Add(Gap(10)); panel.Children.Add(Txt("路线管理", 14, "#24343B"));
        var io = Row(panel); io.Children.Add(Btn("保存本机", SaveLocal, false)); io.Children.Add(Btn("保存云端", SaveRoute, false));
        var io2 = Row(panel); io2.Children.Add(Btn("路线库", RouteLibrary, false)); io2.Children.Add(Btn("导入", ImportRoute, false)); io2.Children.Add(Btn("导出", ExportRoute, false));
        panel.Children.Add(Gap(10)); panel.Children.Add(Txt("坐标定位", 14, "#24343B"));
        lng = Field(panel, "经度", "116.397389"); lat = Field(panel, "纬度", "39.908722"); coordSystem = Choice(panel, "坐标类型", ["WGS84", "GCJ02", "BD09"]);
        var point = Row(panel); point.Children.Add(Btn("地图定位", FocusPoint, false)); point.Children.Add(Btn("移动至此", MovePoint, false));
        var nudge = new UniformGrid { Rows = 2, Columns = 3 };
        // dx moves east or west and dy moves north or south; the bottom row has no diagonals.
        foreach (var (text, dx, dy) in new[] { ("↖", -1, 1), ("↑", 0, 1), ("↗", 1, 1), ("←", -1, 0), ("↓", 0, -1), ("→", 1, 0) })
            nudge.Children.Add(Btn(text, async () => { var p = await Coordinate(); var speedValue = Number(speed); p[0] += dx * speedValue / (111320 * Math.Max(.1, Math.Cos(p[1] * Math.PI / 180))); p[1] += dy * speedValue / 111320; lng.Text = p[0].ToString("F9"); lat.Text = p[1].ToString("F9"); coordSystem.SelectedIndex = 0; await Call("move", new { point = p, teleport = false }); await MapCommand("focus", p); }, false));
        panel.Children.Add(nudge);
        panel.Children.Add(Gap(10)); panel.Children.Add(Txt("应用内步频", 14, "#24343B"));
        cadenceEnabled = Check(panel, "启用合成步频", false); spm = Field(panel, "步/分钟", "120"); wave = Field(panel, "波动幅度 · %", "2");
        var cad = Row(panel); cad.Children.Add(Btn("保存步频", SaveCadence, false)); cad.Children.Add(Btn("导出 CSV", ExportCadence, false));
        panel.Children.Add(Txt("步频仅在软件内合成，不改写手机系统计步。", 10, "#8B969B"));

        // Start and the task buttons are taken out of the scrolling panel and placed in a fixed
        // footer below the tabs.
        panel.Children.Remove(start); panel.Children.Remove(taskRow);
        // Splits the panel by heading text: everything from "坐标定位" goes to the coordinates tab,
        // and everything from "应用内步频" goes to the cadence tab. ToArray takes a snapshot so
        // children can be removed during the loop. The headings must match these strings exactly.
        var coordinatePanel = Stack(); var cadencePanel = Stack(); var section = 0; foreach (UIElement child in panel.Children.Cast<UIElement>().ToArray()) { if (child is TextBlock tb && tb.Text == "坐标定位") section = 1; if (child is TextBlock tb2 && tb2.Text == "应用内步频") section = 2; if (section > 0) { panel.Children.Remove(child); (section == 1 ? coordinatePanel : cadencePanel).Children.Add(child); } }
        var tabs = new TabControl(); tabs.Items.Add(new TabItem { Header = "路线", Content = Scroll(panel) }); tabs.Items.Add(new TabItem { Header = "坐标", Content = Scroll(coordinatePanel) }); tabs.Items.Add(new TabItem { Header = "步频", Content = Scroll(cadencePanel) });
        // The pad only writes joystickVector; the timer below reads it and does the sending.
        var pad = new JoystickPad { HorizontalAlignment = HorizontalAlignment.Center }; pad.Changed += v => joystickVector = v; coordinatePanel.Children.Add(pad); coordinatePanel.Children.Add(Txt("开启自由定位后，拖动摇杆可持续移动；松手即停。", 11, "#8B9890"));
        // A dead zone sends nothing unless |x|+|y| > .05; for example, (0.03, 0.01) sums to .04
        // and sends nothing. Failures are swallowed so one bad call does not escape the Tick
        // handler.
        joystickTimer.Tick += async (_, _) => { try { if (Math.Abs(joystickVector.X) + Math.Abs(joystickVector.Y) > .05) await Call("move_vector", new { dx = joystickVector.X, dy = joystickVector.Y }); } catch { } };
        joystickTimer.Start();
        var right = new Grid(); right.RowDefinitions.Add(new RowDefinition()); right.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        right.Children.Add(tabs);
        var startAction = Stack(); startAction.Children.Add(start); startAction.Children.Add(taskRow); startAction.Children.Add(Txt("请先登录账号并连接设备，再开始模拟。", 10, "#8B9890"));
        var actionPanel = new Border { BorderBrush = Brush("#E6ECE7"), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0, 14, 0, 0), Margin = new Thickness(0, 12, 0, 0), Child = startAction }; Grid.SetRow(actionPanel, 1); right.Children.Add(actionPanel);
        var sidePanel = Card(right, new Thickness(16)); Grid.SetColumn(sidePanel, 1); body.Children.Add(sidePanel);
        return layout;
    }

    async Task InitMap()
    {
        try {
            // The WebView2 user data folder is kept under App.DataDir rather than the default
            // location.
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(App.DataDir, "WebView2"));
            await map.EnsureCoreWebView2Async(environment);
            var core = map.CoreWebView2; core.Settings.AreDevToolsEnabled = false; core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false; core.Settings.IsWebMessageEnabled = true; core.Settings.AreHostObjectsAllowed = false;
            // Popups are suppressed and every permission request is denied.
            core.NewWindowRequested += (_, e) => e.Handled = true; core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
            // Only navigation to exactly MapUrl is allowed; any other navigation, including links
            // inside the page, is cancelled.
            core.NavigationStarting += (_, e) => { if (e.Uri != MapUrl) e.Cancel = true; };
            core.WebMessageReceived += async (_, e) => {
                // Messages from any other source, or longer than 20000 characters, are dropped
                // before parsing.
                if (e.Source != MapUrl || e.WebMessageAsJson.Length > 20000) return;
                try { var message = JsonNode.Parse(e.WebMessageAsJson);
                    switch (JsonExtensions.GetString(message, "type", "")) {
                        case "ready": mapReady = true; await RenderRoute(); break;
                        case "status": mapStatus.Text = JsonExtensions.GetString(message, "text", ""); break;
                        // Points are added only in drawing mode, while route has fewer than 2001
                        // points (so it holds at most 2001), and only if ValidPoint accepts them.
                        case "pick": if (drawing && route.Count < 2001 && ValidPoint(message?["point"])) { var pick = message!["point"]!.Deserialize<double[]>()!; route.Add(pick); await RenderRoute(); } break;
                        // The items are cloned out of the parsed message; if items are missing or
                        // not an array, the list becomes empty.
                        case "results": searchRows = message?["items"]?.DeepClone() as JsonArray ?? []; ShowSearchResults(); break;
                    }
                } catch (Exception error) { Status(error.Message, true); } };
            // Navigation starts only after every handler is attached, so the page's "ready"
            // message cannot arrive unhandled.
            core.Navigate(MapUrl);
        }
        catch (Exception error) { mapStatus.Text = "地图组件启动失败：" + error.Message; }
    }
}
