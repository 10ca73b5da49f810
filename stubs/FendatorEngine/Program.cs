/*
 * STAND-IN for the device engine (engine/FendatorEngine.exe), the USB iPhone it drives and the
 * account and billing service behind it, none of which can be had here. It answers each op and
 * cloud path of shared/engine-protocol.md with plain behaviour computed from what it is sent: one
 * simulated iPhone, a task that moves its point along a route or by the joystick, and an account
 * service whose data lives in files under the --data folder. It never takes a payment: every order
 * stays 待支付. Requests arrive one JSON object a line on standard input; each gets one reply line.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Fendator.Engine;

static class Program
{
    const string DeviceId = "00008110-0000000000STAND", OfflineError = "离线模式下无法连接账号服务";
    static readonly JsonSerializerOptions Options = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly Dictionary<string, int> captchas = [];
    static string data = ".";
    static bool offline, connected, developerMode, pending;
    static JsonNode? cadence;
    static double[]? point;
    static string? user;
    static JsonObject? task;
    static DateTime lastTick = DateTime.UtcNow;
    static JsonObject service = [];

    static void Main(string[] args)
    {
        var dataArg = Array.IndexOf(args, "--data");
        if (dataArg >= 0 && dataArg + 1 < args.Length) data = args[dataArg + 1];
        offline = args.Contains("--offline");
        Directory.CreateDirectory(data);
        service = Load("service.json") as JsonObject ?? new JsonObject { ["accounts"] = new JsonObject() };
        pending = Load("recovery.json").GetBool("pending");
        // UTF-8 both ways whatever the console's code page, as EngineClient reads and writes it.
        using var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        using var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        string? line;
        while ((line = input.ReadLine()) != null)
        {
            if (line.Trim().Length == 0) continue;
            JsonNode? id = 0, reply;
            string op = "";
            try
            {
                var request = JsonNode.Parse(line);
                id = request?["id"]?.DeepClone() ?? 0; op = request.GetString("op");
                reply = new JsonObject { ["id"] = id, ["ok"] = true, ["result"] = Handle(op, request?["args"]) };
            }
            catch (Exception ex)
            {
                // Messages of our own refusals are Chinese; anything else means the arguments were wrong.
                reply = new JsonObject { ["id"] = id?.DeepClone(), ["ok"] = false, ["error"] = ex is InvalidOperationException ? ex.Message : "请求参数无效" };
            }
            output.WriteLine(reply.ToJsonString(Options));
            if (op == "shutdown" && reply.GetBool("ok")) break;
        }
    }

    static JsonNode? Handle(string op, JsonNode? args)
    {
        if (offline && op is "captcha" or "auth" or "account" or "cloud" or "purchase" or "adopt") throw new InvalidOperationException(OfflineError);
        switch (op)
        {
            case "state": return State();
            case "startup": return new JsonObject { ["config"] = Config() };
            case "devices": return new JsonArray(new JsonObject { ["id"] = DeviceId, ["name"] = "iPhone（USB 模拟设备）" });
            case "connect":
                if (args.GetString("serial") != DeviceId) throw new InvalidOperationException("未找到该设备，请刷新设备列表");
                connected = true; return null;
            case "disconnect": connected = false; return null;
            case "restore": point = null; SetPending(false); return null;
            case "developer_mode":
                if (args.GetString("serial") != DeviceId) throw new InvalidOperationException("未找到该设备，请刷新设备列表");
                if (developerMode) return DeveloperStatus("enabled", "开发者模式已开启");
                if (!args.GetBool("allow_restart")) return DeveloperStatus("restart_required", "开启开发者模式需要重启 iPhone");
                developerMode = true; return DeveloperStatus("restarting", "iPhone 正在重启，重启后请在手机上确认开启开发者模式");
            case "settings": Save("settings.json", args?["settings"]?.DeepClone() ?? new JsonObject()); return null;
            case "captcha":
                var (a, b, captchaId) = (Random.Shared.Next(1, 10), Random.Shared.Next(1, 10), NewId("c"));
                captchas[captchaId] = a + b;
                return new JsonObject { ["captcha_id"] = captchaId, ["prompt"] = $"{a} + {b} = ?" };
            case "auth": return Auth(args.GetBool("register"), args?["body"]);
            case "account": return new JsonObject { ["account_view"] = AccountView(Account()) };
            case "start": Start(args); return null;
            case "task_action": TaskAction(args.GetString("action")); return null;
            case "adopt":
                Advance();
                if (task != null || Account()["task"] is not JsonObject kept) throw new InvalidOperationException("没有可接管的任务");
                if (!connected) throw new InvalidOperationException("请先连接设备");
                task = (JsonObject)kept.DeepClone(); task["status"] = "RUNNING"; task["pause_reason"] = ""; point = ReadPoint(task["point"]); SetPending(true); KeepTask(); return null;
            case "move":
                if (!connected) throw new InvalidOperationException("请先连接设备");
                point = ReadPoint(args?["point"]); SetPending(true); return null;
            case "move_vector":
                Advance();
                if (task == null || task.GetString("mode") != "MANUAL" || task.GetString("status") != "RUNNING") throw new InvalidOperationException("请先开启自由定位");
                var step = task.GetNumber("speed") * 0.2;
                point = [point![0] + args.GetNumber("dx") * step / (111320 * Math.Max(0.1, Math.Cos(point[1] * Math.PI / 180))), point[1] - args.GetNumber("dy") * step / 111320];
                return null;
            case "convert": return ToWgs84(ReadPoint(args?["point"]), args.GetString("from"));
            case "local_routes": return Load("local_routes.json") as JsonArray ?? [];
            case "local_save": return new JsonObject { ["id"] = SaveRoute("local_routes.json", args, args.GetString("id"))["id"]!.DeepClone() };
            case "local_delete":
                var routes = Load("local_routes.json") as JsonArray ?? [];
                foreach (var row in routes.Where(r => r.GetString("id") == args.GetString("id")).ToList()) routes.Remove(row);
                Save("local_routes.json", routes); return null;
            case "cadence": cadence = args?.DeepClone(); return null;
            case "cadence_csv":
                Advance();
                var minutes = Math.Max(1, (int)Math.Ceiling(task.GetNumber("run_seconds") / 60));
                var lines = Enumerable.Range(1, minutes).Select(m => $"{m},{Math.Round(cadence.GetNumber("spm", 120) * (1 + (Random.Shared.NextDouble() * 2 - 1) * cadence.GetNumber("wave", 2) / 100))}");
                return string.Join("\n", lines.Prepend("minute,steps_per_minute"));
            case "purchase": return Purchase(args?["body"], args.GetString("channel"));
            case "cloud": return Cloud(args.GetString("method"), args.GetString("path"), args?["body"]);
            case "shutdown": EndTask(); point = null; SetPending(false); return null;
            default: throw new InvalidOperationException($"不支持的操作：{op}");
        }
    }

    static JsonObject State()
    {
        Advance();
        var account = user == null ? null : (JsonObject)service["accounts"]![user]!;
        var device = new JsonObject { ["connected"] = connected, ["state"] = task != null ? "simulating" : connected ? "connected" : "disconnected", ["recovery_pending"] = pending };
        device["message"] = task?.GetString("status") == "PAUSED" ? "模拟已暂停" : task != null ? "正在模拟定位" : connected ? "已连接 iPhone（模拟设备）" : "请通过 USB 连接 iPhone";
        if (point != null) device["point"] = new JsonArray(point[0], point[1]);
        var taskView = task == null ? new JsonObject() : new JsonObject { ["mode"] = task["mode"]!.DeepClone(), ["status"] = task["status"]!.DeepClone(), ["run_seconds"] = Math.Floor(task.GetNumber("run_seconds")), ["pause_reason"] = task.GetString("pause_reason"), ["mileage_free_from"] = 0, ["mileage_free_until"] = 0 };
        return new JsonObject { ["user"] = account == null ? new JsonObject() : new JsonObject { ["account"] = user, ["nickname"] = account.GetString("nickname") }, ["device"] = device, ["task"] = taskView, ["usb_link_active"] = connected };
    }

    static JsonObject Config() => new()
    {
        ["price_fen_per_km"] = 150, ["payment_ready"] = true, ["payment_channels"] = new JsonArray("alipay", "wxpay", "qqpay"),
        ["plans"] = new JsonArray(
            new JsonObject { ["id"] = "km50", ["name"] = "50 公里", ["price_fen"] = 6800, ["description"] = "50 公里模拟里程" },
            new JsonObject { ["id"] = "km200", ["name"] = "200 公里", ["price_fen"] = 24800, ["description"] = "200 公里模拟里程" },
            new JsonObject { ["id"] = "month", ["name"] = "月卡", ["price_fen"] = 3900, ["description"] = "30 天内不限里程" }),
    };

    static JsonObject DeveloperStatus(string status, string message) => new() { ["status"] = status, ["message"] = message };

    static JsonObject Auth(bool register, JsonNode? body)
    {
        var (name, password, email) = (body.GetString("account").Trim(), body.GetString("password"), body.GetString("email").Trim());
        var accounts = service["accounts"]!.AsObject();
        if (register)
        {
            if (name.Length == 0) throw new InvalidOperationException("请输入账号");
            if (password.Length < 6) throw new InvalidOperationException("密码至少需要 6 位");
            // A captcha is good once: it is taken out whether the answer is right or not.
            if (!captchas.Remove(body.GetString("captcha_id"), out var answer) || body.GetString("captcha_answer").Trim() != answer.ToString()) throw new InvalidOperationException("验证码错误，请重新获取");
            if (accounts.ContainsKey(name)) throw new InvalidOperationException("该账号已被注册");
            var salt = RandomNumberGenerator.GetBytes(16);
            accounts[name] = new JsonObject { ["salt"] = Convert.ToBase64String(salt), ["hash"] = Convert.ToBase64String(Hash(password, salt)), ["nickname"] = name, ["email"] = "", ["routes"] = new JsonArray(), ["tickets"] = new JsonArray(), ["orders"] = new JsonArray() };
        }
        else if (accounts[name] is not JsonObject known || !CryptographicOperations.FixedTimeEquals(Hash(password, Convert.FromBase64String(known.GetString("salt"))), Convert.FromBase64String(known.GetString("hash"))))
            throw new InvalidOperationException("账号或密码错误");
        var account = accounts[name]!.AsObject();
        if (email.Length > 0) account["email"] = email;
        user = name; Save("service.json", service);
        return new JsonObject
        {
            ["user"] = new JsonObject { ["account"] = name, ["nickname"] = account.GetString("nickname"), ["email_binding_required"] = account.GetString("email").Length == 0 },
            ["account_view"] = AccountView(account), ["account_sync_pending"] = false, ["pending_task_recovery"] = account["task"] is JsonObject,
        };
    }

    static byte[] Hash(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
    static JsonObject AccountView(JsonObject account) => new() { ["账号"] = user, ["昵称"] = account.GetString("nickname"), ["邮箱"] = account.GetString("email") is { Length: > 0 } email ? email : "未绑定" };
    static JsonObject Account() => user == null ? throw new InvalidOperationException("请先登录账号") : service["accounts"]![user]!.AsObject();

    static void Start(JsonNode? args)
    {
        Account();
        if (!connected) throw new InvalidOperationException("请先连接设备");
        Advance();
        if (task != null) throw new InvalidOperationException("已有任务在进行，请先结束当前任务");
        var mode = args.GetString("mode");
        var started = new JsonObject { ["mode"] = mode, ["status"] = "RUNNING", ["run_seconds"] = 0, ["name"] = args.GetString("name"), ["speed"] = args.GetNumber("speed"), ["loops"] = (int)args.GetNumber("loops", 1), ["closed"] = args.GetBool("closed") };
        if (started.GetNumber("speed") <= 0) throw new InvalidOperationException("速度必须大于 0");
        if (mode == "ROUTE")
        {
            var points = JsonExtensions.Rows(args?["points"]).Select(ReadPoint).ToArray();
            if (points.Length < 2) throw new InvalidOperationException("路线至少需要两个坐标点");
            if (started.GetNumber("loops") < 1) throw new InvalidOperationException("循环次数至少为 1");
            started["points"] = JsonSerializer.SerializeToNode(points); point = points[0];
        }
        else if (mode == "MANUAL") point = ReadPoint(args?["point"]);
        else throw new InvalidOperationException("未知的模拟模式");
        // The start point lets adopt put the device back where the task began.
        started["point"] = new JsonArray(point[0], point[1]);
        task = started; SetPending(true); KeepTask();
    }

    static void TaskAction(string action)
    {
        Advance();
        if (task == null) throw new InvalidOperationException("当前没有任务");
        if (action == "stop") { EndTask(); return; }
        if (action is not ("pause" or "resume")) throw new InvalidOperationException("未知的任务操作");
        task["status"] = action == "pause" ? "PAUSED" : "RUNNING"; task["pause_reason"] = action == "pause" ? "user" : "";
        KeepTask();
    }

    /// <summary>
    /// Adds the time passed since the last call to a running task and moves a ROUTE task's point
    /// that far along the route at its speed; the task ends after its loops.
    /// </summary>
    static void Advance()
    {
        var now = DateTime.UtcNow; var passed = (now - lastTick).TotalSeconds; lastTick = now;
        if (task == null || task.GetString("status") != "RUNNING") return;
        task["run_seconds"] = task.GetNumber("run_seconds") + passed;
        if (task.GetString("mode") != "ROUTE") return;
        var points = task["points"].Deserialize<double[][]>()!.ToList();
        if (task.GetBool("closed")) points.Add(points[0]);
        var legs = points.Zip(points.Skip(1), Metres).ToArray();
        var loopLength = legs.Sum(); var travelled = task.GetNumber("speed") * task.GetNumber("run_seconds");
        if (loopLength <= 0 || travelled >= loopLength * task.GetNumber("loops")) { point = points[^1]; EndTask(); return; }
        var along = travelled % loopLength; var leg = 0;
        while (leg < legs.Length - 1 && along > legs[leg]) along -= legs[leg++];
        var share = legs[leg] > 0 ? Math.Min(1, along / legs[leg]) : 0;
        point = [points[leg][0] + (points[leg + 1][0] - points[leg][0]) * share, points[leg][1] + (points[leg + 1][1] - points[leg][1]) * share];
    }

    static double Metres(double[] from, double[] to)
    {
        double Rad(double degrees) => degrees * Math.PI / 180;
        var a = Math.Pow(Math.Sin(Rad(to[1] - from[1]) / 2), 2) + Math.Cos(Rad(from[1])) * Math.Cos(Rad(to[1])) * Math.Pow(Math.Sin(Rad(to[0] - from[0]) / 2), 2);
        return 2 * 6371008.8 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    /// <summary>
    /// The running task is kept on the account, so a later sign-in can take it over with adopt.
    /// </summary>
    static void KeepTask()
    {
        if (user == null) return;
        if (task == null) Account().Remove("task"); else Account()["task"] = task.DeepClone();
        Save("service.json", service);
    }

    static void EndTask() { task = null; KeepTask(); }

    static void SetPending(bool value) { pending = value; Save("recovery.json", new JsonObject { ["pending"] = value }); }

    static double[] ReadPoint(JsonNode? node) =>
        node is JsonArray { Count: 2 } p && p[0] is JsonValue x && x.TryGetValue<double>(out var lng) && p[1] is JsonValue y && y.TryGetValue<double>(out var lat) && Math.Abs(lng) <= 180 && Math.Abs(lat) <= 90
            ? [lng, lat] : throw new InvalidOperationException("坐标无效");

    /// <summary>
    /// GCJ02 to WGS84 by inverting the published offset a few times; BD09 is first taken back to
    /// GCJ02. Points outside China have no offset.
    /// </summary>
    static JsonArray ToWgs84(double[] p, string from)
    {
        if (from == "BD09")
        {
            double x = p[0] - 0.0065, y = p[1] - 0.006, xPi = Math.PI * 3000 / 180;
            var z = Math.Sqrt(x * x + y * y) - 0.00002 * Math.Sin(y * xPi); var theta = Math.Atan2(y, x) - 0.000003 * Math.Cos(x * xPi);
            p = [z * Math.Cos(theta), z * Math.Sin(theta)];
        }
        else if (from != "GCJ02") throw new InvalidOperationException("不支持的坐标类型");
        var wgs = p;
        for (var i = 0; i < 6; i++) { var offset = GcjOffset(wgs); wgs = [p[0] - offset[0], p[1] - offset[1]]; }
        return new JsonArray(wgs[0], wgs[1]);
    }

    static double[] GcjOffset(double[] p)
    {
        const double a = 6378245.0, ee = 0.00669342162296594323;
        if (p[0] < 72.004 || p[0] > 137.8347 || p[1] < 0.8293 || p[1] > 55.8271) return [0, 0];
        double x = p[0] - 105, y = p[1] - 35, pi = Math.PI;
        var dLat = -100 + 2 * x + 3 * y + 0.2 * y * y + 0.1 * x * y + 0.2 * Math.Sqrt(Math.Abs(x)) + (20 * Math.Sin(6 * x * pi) + 20 * Math.Sin(2 * x * pi)) * 2 / 3 + (20 * Math.Sin(y * pi) + 40 * Math.Sin(y / 3 * pi)) * 2 / 3 + (160 * Math.Sin(y / 12 * pi) + 320 * Math.Sin(y * pi / 30)) * 2 / 3;
        var dLng = 300 + x + 2 * y + 0.1 * x * x + 0.1 * x * y + 0.1 * Math.Sqrt(Math.Abs(x)) + (20 * Math.Sin(6 * x * pi) + 20 * Math.Sin(2 * x * pi)) * 2 / 3 + (20 * Math.Sin(x * pi) + 40 * Math.Sin(x / 3 * pi)) * 2 / 3 + (150 * Math.Sin(x / 12 * pi) + 300 * Math.Sin(x / 30 * pi)) * 2 / 3;
        var radLat = p[1] / 180 * pi; var magic = 1 - ee * Math.Sin(radLat) * Math.Sin(radLat); var sqrtMagic = Math.Sqrt(magic);
        return [dLng * 180 / (a / sqrtMagic * Math.Cos(radLat) * pi), dLat * 180 / (a * (1 - ee) / (magic * sqrtMagic) * pi)];
    }

    /// <summary>
    /// The amount is worked out again from this service's own prices; the order is recorded unpaid
    /// and its cashier page is written under the data folder.
    /// </summary>
    static string Purchase(JsonNode? body, string channel)
    {
        var account = Account(); var config = Config();
        if (!JsonExtensions.Rows(config["payment_channels"]).Any(n => n?.ToString() == channel)) throw new InvalidOperationException("不支持该支付方式");
        var planId = body.GetString("plan_id");
        var plan = JsonExtensions.Rows(config["plans"]).FirstOrDefault(p => p.GetString("id") == planId);
        var km = (int)body.GetNumber("kilometers");
        if (planId.Length > 0 ? plan == null : km <= 0) throw new InvalidOperationException("订单内容无效");
        var (name, amount) = plan != null ? (plan.GetString("name"), (int)plan.GetNumber("price_fen")) : ($"{km} 公里", km * (int)config.GetNumber("price_fen_per_km"));
        if (body.GetNumber("expected_amount_fen") != amount) throw new InvalidOperationException("订单金额已变化，请刷新后重新下单");
        var id = NewId("o");
        var cashier = Path.GetFullPath(Path.Combine(data, "cashier", id + ".html"));
        Directory.CreateDirectory(Path.GetDirectoryName(cashier)!);
        File.WriteAllText(cashier, $"<!doctype html><meta charset=\"utf-8\"><title>收银台（模拟）</title><h1>收银台（模拟服务）</h1><p>订单号：{id}</p><p>商品：{WebUtility.HtmlEncode(name)}</p><p>金额：¥{amount / 100m:F2}</p><p>支付方式：{WebUtility.HtmlEncode(channel)}</p><p>状态：待支付（模拟服务不收款，订单不会变为已支付）</p>");
        var url = new Uri(cashier).AbsoluteUri;
        account["orders"]!.AsArray().Add(new JsonObject { ["id"] = id, ["name"] = name, ["amount_fen"] = amount, ["status"] = "待支付", ["pay_url"] = url });
        Save("service.json", service);
        return url;
    }

    static JsonNode Cloud(string method, string path, JsonNode? body)
    {
        var account = Account();
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        JsonNode? Find(string list, string id) => account[list]!.AsArray().FirstOrDefault(r => r.GetString("id") == id) ?? throw new InvalidOperationException("记录不存在");
        switch (method, parts)
        {
            case ("GET", ["api", "routes"]): return new JsonObject { ["items"] = account["routes"]!.DeepClone() };
            case ("GET", ["api", "routes", var id]): return new JsonObject { ["route"] = Find("routes", id)!.DeepClone() };
            case ("POST", ["api", "routes"]): return new JsonObject { ["route"] = SaveRoute(null, body, body.GetString("id")) };
            case ("POST", ["api", "routes", var id, "delete"]): account["routes"]!.AsArray().Remove(Find("routes", id)); break;
            case ("GET", ["api", "support", "tickets"]): return new JsonObject { ["items"] = new JsonArray(account["tickets"]!.AsArray().Select(t => (JsonNode)new JsonObject { ["id"] = t.GetString("id"), ["title"] = t.GetString("title"), ["status"] = t.GetString("status") }).ToArray()) };
            case ("GET", ["api", "support", "tickets", var id]): return new JsonObject { ["ticket"] = Find("tickets", id)!.DeepClone() };
            case ("POST", ["api", "support", "tickets"]):
                var ticket = new JsonObject { ["id"] = NewId("t"), ["title"] = new string(Message(body).Take(20).ToArray()), ["status"] = "待回复", ["messages"] = new JsonArray() };
                account["tickets"]!.AsArray().Add(ticket); return Reply(ticket, body);
            case ("POST", ["api", "support", "tickets", var id, "messages"]): return Reply(Find("tickets", id)!.AsObject(), body);
            case ("GET", ["api", "orders"]): return new JsonObject { ["items"] = account["orders"]!.DeepClone() };
            default: throw new InvalidOperationException($"账号服务不支持：{method} {path}");
        }
        Save("service.json", service);
        return new JsonObject();
    }

    static string Message(JsonNode? body) => body.GetString("body").Trim() is { Length: > 0 } text ? text : throw new InvalidOperationException("请输入留言内容");

    static JsonObject Reply(JsonObject ticket, JsonNode? body)
    {
        ticket["messages"]!.AsArray().Add(new JsonObject { ["sender_name"] = user, ["body"] = Message(body) });
        ticket["status"] = "待回复"; Save("service.json", service);
        return new JsonObject { ["ticket"] = ticket.DeepClone() };
    }

    /// <summary>
    /// Saves a route into the local file (file given) or the account's cloud routes; an id that is
    /// found is updated, anything else becomes a new route.
    /// </summary>
    static JsonObject SaveRoute(string? file, JsonNode? body, string id)
    {
        var routes = file == null ? Account()["routes"]!.AsArray() : Load(file) as JsonArray ?? [];
        var points = JsonExtensions.Rows(body?["points"]).Select(ReadPoint).ToArray();
        var existing = routes.FirstOrDefault(r => id.Length > 0 && r.GetString("id") == id)?.AsObject();
        var saved = existing ?? new JsonObject { ["id"] = NewId("r") };
        saved["name"] = body.GetString("name", "未命名路线"); saved["points"] = JsonSerializer.SerializeToNode(points);
        if (existing == null) routes.Add(saved);
        Save(file ?? "service.json", file == null ? service : routes);
        return (JsonObject)saved.DeepClone();
    }

    static string NewId(string prefix) => prefix + Guid.NewGuid().ToString("N")[..10];
    static JsonNode? Load(string file) { var path = Path.Combine(data, file); return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) : null; }
    static void Save(string file, JsonNode node) => File.WriteAllText(Path.Combine(data, file), node.ToJsonString(Options));
}
