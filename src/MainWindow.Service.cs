/*
 * Shows support tickets and their messages, fills the price label, payment channels and plan cards
 * from the startup config, saves the edited route to the cloud, and starts the uninstaller. These
 * methods share the window's fields: ticketId for the open ticket, config from startup, routeId
 * and routeIsCloud for the route being edited, and state, engine and timer, which exit checks and
 * shuts down.
 */
using System.Diagnostics;
using System.IO; using System.Text; using System.Windows; using System.Windows.Controls; using System.Windows.Controls.Primitives; using System.Windows.Input; using System.Windows.Media; using System.Windows.Media.Animation; using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;
using System.Text.Json.Nodes; using Microsoft.Win32;
using System; using System.Collections.Generic; using System.Linq; using System.Threading.Tasks;
namespace Fendator;
public partial class MainWindow : Window {
 /// <summary>
 /// Each message shows sender_name (or role if absent) and then body, message or content, whichever
 /// comes first. ticketId is set even when the request returns nothing, in which case the
 /// conversation becomes empty.
 /// </summary>
 async Task ShowTicket(string id){var r=await Cloud("GET","/api/support/tickets/"+id);var t=r?["ticket"];ticketId=id;conversation.Text=string.Join("\n\n",(t==null?null:JsonExtensions.Rows(t["messages"]).Select(m=>$"{JsonExtensions.GetString(m,"sender_name",JsonExtensions.GetString(m,"role"))}\n{JsonExtensions.GetString(m,"body",JsonExtensions.GetString(m,"message",JsonExtensions.GetString(m,"content")))}"))??Array.Empty<string>());}
 /// <summary>
 /// Prices come in fen and are divided by 100, so 250 shows as ¥2.50. Unknown payment channel keys
 /// display as the raw key. Plans are sorted by ascending price_fen, and each card's button buys
 /// its plan through PlanCardContext.StartPurchase.
 /// </summary>
 async Task Startup(){config=(await Call("startup"))?["config"]?.DeepClone();basePrice.Text=JsonExtensions.GetNumber(config,"price_fen_per_km")>0?$"基础单价 ¥{JsonExtensions.GetNumber(config,"price_fen_per_km")/100:F2} / 公里":"暂无法获取基础单价";paymentChannel.SelectedValuePath="Key";paymentChannel.DisplayMemberPath="Value";paymentChannel.ItemsSource=config==null?null:JsonExtensions.Rows(config["payment_channels"]).Select(n=>new KeyValuePair<string,string>($"{n}",new Dictionary<string,string>{["alipay"]="支付宝",["wxpay"]="微信支付",["qqpay"]="QQ支付"}.GetValueOrDefault($"{n}",$"{n}")) ).ToArray();if(paymentChannel.Items.Count>0)paymentChannel.SelectedIndex=0;planPanel.Children.Clear();var p=new WrapPanel();planPanel.Children.Add(p);foreach(var plan in (config==null?null:JsonExtensions.Rows(config["plans"]).OrderBy(x=>JsonExtensions.GetNumber(x,"price_fen")))??Enumerable.Empty<JsonNode>()) {var stack=CardStack(JsonExtensions.GetString(plan,"name"));stack.Children.Add(Txt($"¥ {JsonExtensions.GetNumber(plan,"price_fen")/100:F2}",29,"#42674F"));stack.Children.Add(Gap(10));stack.Children.Add(Txt(JsonExtensions.GetString(plan,"description",JsonExtensions.GetString(plan,"kind")),12,"#839087"));stack.Children.Add(Gap(16));stack.Children.Add(Btn("选择此套餐",new PlanCardContext{plan=plan,owner=this}.StartPurchase,true));var border=Card(stack);border.Width=260;border.Margin=new Thickness(0,0,16,16);p.Children.Add(border);}}
 async Task Tickets(){var r=await Cloud("GET","/api/support/tickets");ListRows(tickets,(r!=null?JsonExtensions.Rows(r["items"]):null)??new JsonArray());}
 /// <summary>
 /// The id is sent only for an existing cloud route, so the first save creates a new route and
 /// later saves reuse the returned route.id or top-level id.
 /// </summary>
 async Task SaveRoute(){var b=new Dictionary<string,object?>{["name"]=routeName.Text,["points"]=RoutePoints()};if(routeIsCloud&&routeId!="")b["id"]=routeId;var r=await Cloud("POST","/api/routes",b);if(r!=null){routeId=JsonExtensions.GetString(r["route"],"id",JsonExtensions.GetString(r,"id"));routeIsCloud=true;}}
 /// <summary>
 /// Exit is refused while a task runs, the device is connected, recovery is pending or a USB link
 /// is active. The engine is closed and the timer stopped before the uninstaller starts.
 /// </summary>
 async Task RemoteExit(){if(state?["task"]is JsonObject task&&task.Count>0||state!=null&&JsonExtensions.GetBool(state["device"],"connected")||state!=null&&JsonExtensions.GetBool(state["device"],"recovery_pending")||JsonExtensions.GetBool(state,"usb_link_active"))throw new InvalidOperationException("请先结束任务、恢复定位并断开设备");var uninstall=Path.Combine(AppContext.BaseDirectory,"Uninstall.exe");if(!File.Exists(uninstall))throw new InvalidOperationException("便携版可在退出后删除程序目录；安装版可从 Windows 已安装的应用卸载");if(!Confirm("退出并打开卸载程序？用户资料默认保留。"))return;await engine.Close();closed=true;timer.Stop();Process.Start(new ProcessStartInfo(uninstall){UseShellExecute=true});Close();}
}
