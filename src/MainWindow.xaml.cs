/*
 * Handles the main window's user actions: deleting and reloading routes from either the cloud
 * account or the local store, signing in or registering, requesting iPhone developer mode,
 * answering control commands from another process, and buying plans. The local engine is reached
 * through Call and the account service through Cloud, and JsonExtensions reads fields from the
 * returned nodes. The authenticating and purchasing flags block a second click while one request
 * runs, and finally blocks reset them. Developer mode is first requested without a restart; a
 * restart is requested only after a further user confirmation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Fendator
{
    public partial class MainWindow : Window
    {
        private sealed partial class RouteActions
        {
            internal async Task DeleteSelectedAsync()
            {
                // Throws when nothing is selected. The Tag holds the route node stored by RunLoad,
                // so the id is read from that node.
                var n=(list.SelectedItem as ListBoxItem)?.Tag as JsonNode??throw new InvalidOperationException("请选择路线");if(!owner.Confirm("删除所选路线？"))return;
                // Either delete path ends with a reload from the same source, so the list matches
                // storage.
                if(cloud)await owner.Cloud("POST","/api/routes/"+JsonExtensions.GetString(n,"id")+"/delete",new{});else await owner.Call("local_delete",new{id=JsonExtensions.GetString(n,"id")});await RunLoad();
            }
            internal async Task RunLoad()
            {
                JsonArray data;
                // A null cloud reply or a missing items field gives an empty array, so the list
                // clears instead of throwing.
                if(cloud){var r=await owner.Cloud("GET","/api/routes");data=(r==null?null:JsonExtensions.Rows(r["items"]))??new JsonArray();}else data=JsonExtensions.Rows(await owner.Call("local_routes"));
                // The rows field is replaced before the ListBox is rebuilt, and each item keeps
                // its node in Tag for later lookups.
                rows=data;list.Items.Clear();foreach(var n in rows)list.Items.Add(new ListBoxItem{Content=JsonExtensions.GetString(n,"name"),Tag=n});
            }
        }
        private sealed class PlanCardContext
        {
            public JsonNode plan;
            public MainWindow owner;
            /// <summary>
            /// Sends only plan_id, so Purchase takes the plan branch and reads the price from the
            /// config.
            /// </summary>
            internal async Task StartPurchase()
            {
                await owner.Purchase(new{plan_id=JsonExtensions.GetString(plan,"id")});
            }
        }
        async Task Authenticate(bool register)
        {
            if(authenticating)return;authenticating=true;
            try
            {
                var view=await Call("auth",new{register,body=new{account=account.Text,password=password.Password,invite_code=invite.Text,captcha_id=captchaId,captcha_answer=captchaAnswer.Text,email=email.Text}});
                // The password is cleared only after the call succeeds; if Call throws, the field
                // keeps its text.
                password.Clear();RenderAccount(view?["account_view"]);
                // On register the captcha id and answer are reset, so the next attempt needs a new
                // captcha.
                if(register){captchaId="";captchaAnswer.Clear();}
                var notices=new List<string>{register?"注册成功":"登录成功"};
                if(view!=null&&JsonExtensions.GetBool(view["user"],"email_binding_required"))notices.Add("请完成邮箱验证");
                if(JsonExtensions.GetBool(view,"account_sync_pending"))notices.Add("资料暂未同步，可点击刷新账户");
                if(JsonExtensions.GetBool(view,"pending_task_recovery"))notices.Add("上次任务尚待恢复");
                Status(string.Join(" · ",notices));
            }
            finally{authenticating=false;}
        }
        async Task EnableDeveloperModeAsync()
        {
            if(deviceBox.SelectedIndex<0)throw new InvalidOperationException("请先连接并选择 USB 设备");
            var deviceId=JsonExtensions.GetString(deviceRows[deviceBox.SelectedIndex],"id");
            // The first request never allows a restart. The statuses enabled and not_required end
            // the method here.
            var r=await Call("developer_mode",new{serial=deviceId,allow_restart=false});
            var status=JsonExtensions.GetString(r,"status");
            if(status=="enabled"||status=="not_required"){MessageBox.Show(this,JsonExtensions.GetString(r,"message"),"开发者模式");return;}
            // A restart request is refused while the state reports a connected device.
            if(state!=null&&JsonExtensions.GetBool(state["device"],"connected"))throw new InvalidOperationException("请先断开设备连接，再请求开启开发者模式");
            if(!Confirm("将请求在 iPhone 开启开发者模式，手机可能重启。请先保存手机上的工作；如系统要求，请在手机设置中完成确认。不会修改锁屏密码。"))return;
            r=await Call("developer_mode",new{serial=deviceId,allow_restart=true});
            MessageBox.Show(this,JsonExtensions.GetString(r,"message"),"开发者模式");
        }
        internal async Task<int> InstanceCommand(string command,int clientPid)
        {
            // activate restores and shows the window and returns 0, even while closing.
            if(command=="activate"){if(WindowState==WindowState.Minimized)WindowState=WindowState.Normal;Show();Activate();return 0;}
            // 20 means the request is refused, and 0 means it was handled.
            if(closing||engine==null)return 20;
            var view=await engine.Call("state");
            var task=view?["task"] as JsonObject;
            bool active=task!=null&&task.Count>0,connected=view!=null&&JsonExtensions.GetBool(view["device"],"connected"),recovery=view!=null&&JsonExtensions.GetBool(view["device"],"recovery_pending"),usb=JsonExtensions.GetBool(view,"usb_link_active"),peer=InstanceGate.AnotherExecutable(clientPid);
            // Any single condition keeps the app running: an active task, a connected device, a
            // pending recovery, an active USB link, or a client that is another executable.
            bool keepRunning=active|connected|recovery|usb|peer;
            int selfCheck=Array.IndexOf(App.Args,"--self-check");
            // With --self-check, the next argument is a path prefix, and the flags are written to
            // "<prefix>.ipc.json".
            if(selfCheck>=0)await File.WriteAllTextAsync(App.Args[selfCheck+1]+".ipc.json",JsonSerializer.Serialize(new{taskActive=active,connected,pendingRestore=recovery,link=usb,peer,busy=keepRunning}));
            if(keepRunning)return 20;
            // closing is set first so later commands return 20. The timer stops before the engine
            // closes, and the map is disposed last.
            closing=true;timer.Stop();await engine.Close();closed=true;map.Dispose();
            return 0;
        }
        async Task Purchase(object body)
        {
            if(purchasing)return;purchasing=true;
            try
            {
                var channel=paymentChannel.SelectedValue?.ToString()??"";
                var config=(await Call("startup"))?["config"];
                // The selected channel must be listed in payment_channels, and payment_ready must
                // be true.
                if(!JsonExtensions.GetBool(config,"payment_ready")||config==null||!JsonExtensions.Rows(config["payment_channels"]).Any(n=>n?.ToString()==channel))throw new InvalidOperationException("支付方式暂不可用，请刷新后重新选择");
                var order=JsonSerializer.SerializeToNode(body)!.AsObject();
                var planId=JsonExtensions.GetString(order,"plan_id");
                string name;int amountFen;
                if(planId.Length>0)
                {
                    var plan=JsonExtensions.Rows(config["plans"]).FirstOrDefault(p=>JsonExtensions.GetString(p,"id")==planId)??throw new InvalidOperationException("该套餐当前不可购买，请刷新套餐");
                    name=JsonExtensions.GetString(plan,"name");amountFen=(int)JsonExtensions.GetNumber(plan,"price_fen");
                }
                else
                {
                    int km=(int)JsonExtensions.GetNumber(order,"kilometers");
                    // Example: 5 km at a price_fen_per_km of 150 gives 750 fen, shown as ¥7.50.
                    name=km+" 公里";amountFen=km*(int)JsonExtensions.GetNumber(config,"price_fen_per_km");
                }
                // A missing price reads as zero here, so no order is made without a positive
                // amount.
                if(amountFen<=0)throw new InvalidOperationException("暂无法取得报价，请稍后重试");
                if(!Confirm($"请核对订单与付款金额\n\n商品：{name}\n应付：¥{(decimal)amountFen/100:F2}\n支付方式：{PayMethodLabel(channel).Value}\n\n请核对收银台金额，金额不一致时请取消。\n已有待支付订单请前往订单记录继续付款，避免重复下单。\n付款成功后，请在订单记录查看支付和到账状态。\n\n确认创建订单并打开收银台？"))return;
                // The order carries the amount the user confirmed in the dialog.
                order["expected_amount_fen"]=amountFen;
                var url=await Call("purchase",new{body=order,channel});
                // A null reply opens an empty string.
                OpenUrl(url?.ToString()??"");
            }
            finally{purchasing=false;}
        }
    }
}
