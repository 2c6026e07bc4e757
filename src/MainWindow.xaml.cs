/*
 * Runs the whole client window: signing in swaps the login panel for the main panel, the network
 * list is fetched and one row is selected, and connecting polls that network's config until its
 * anchor is active before starting the local engine. A two-second timer then redraws the local
 * virtual IP and the peer list, and stops itself once the engine is no longer running. Settings
 * hold the token, the current network id and the device identity, and they are saved after each
 * change, so a restart can sign in again and reselect the last network. Logout, disconnect,
 * closing the window, and leaving or deleting the current network all stop the engine and the
 * timer together.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using NorleRen.Client.Models;
using NorleRen.Client.Services;

namespace NorleRen.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loaded once in the constructor and shared by every handler; Token, Username and
    /// CurrentNetworkId are written back and saved straight away rather than at close only.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly ApiClient _api;
    private readonly EasyTierService _engine = new();
    /// <summary>
    /// Ticks on the UI thread, so the async tick handler can update controls directly; it is
    /// started only after the engine has been started.
    /// </summary>
    private readonly DispatcherTimer _timer;
    private bool _warnedNoEngine;

    public MainWindow()
    {
        InitializeComponent();

        _settings = AppSettings.Load();
        _api = new ApiClient(_settings.ApiBaseUrl);
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _timer.Tick += async (_, _) => await RefreshEngineStatusAsync();

        txtUsername.Text = _settings.Username;

        // A null CoreExe means the engine executable was not located; the warning does not stop
        // the window from opening, so the user can still sign in and manage networks.
        if (_engine.CoreExe is null && !_warnedNoEngine)
        {
            _warnedNoEngine = true;
            MessageBox.Show("未找到 EasyTier 引擎（easytier-core.exe）。\n\n请把引擎文件放到程序同级的 engine 文件夹，或设置环境变量 SYMEFEN_ENGINE_DIR。",
                "NorleRen", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        if (!string.IsNullOrEmpty(_settings.Token))
        {
            // Not awaited, so the constructor returns and the window shows while the saved token
            // is being checked.
            _ = TryAutoLoginAsync();
        }
    }

    /// <summary>
    /// Any failure, including a network error, clears and saves the empty token, so the next start
    /// shows the login panel without trying that token again.
    /// </summary>
    private async Task TryAutoLoginAsync()
    {
        try
        {
            var me = await _api.MeAsync(_settings.Token);
            ApplyLogin(me);
        }
        catch
        {
            _settings.Token = "";
            _settings.Save();
        }
    }

    /// <summary>
    /// Every successful login or token check ends here. For example, 2 devices out of a maximum of
    /// 5 makes the label end in "设备 2/5". The list refresh is started but not awaited.
    /// </summary>
    private void ApplyLogin(LoginData data)
    {
        _settings.Username = data.User.Username;
        _settings.Token = data.Token;
        _settings.Save();

        txtUserLabel.Text = $"{data.User.Username}（{data.User.Plan}） · 设备 {data.Devices.Count}/{data.MaxDevices}";
        LoginPanel.Visibility = Visibility.Collapsed;
        MainPanel.Visibility = Visibility.Visible;
        txtStatusBar.Text = "登录成功";
        _ = RefreshNetworksAsync();
    }

    private async void BtnLogin_Click(object sender, RoutedEventArgs e) => await DoLoginAsync(false);
    private async void BtnRegister_Click(object sender, RoutedEventArgs e) => await DoLoginAsync(true);

    private async Task DoLoginAsync(bool registerFirst)
    {
        txtLoginError.Text = "";
        var username = txtUsername.Text.Trim();
        var password = txtPassword.Password;
        // The machine name goes with the persisted DeviceUid, so this PC is reported as the same
        // device on every login.
        var deviceName = Environment.MachineName;

        // Both buttons stay disabled while the request runs, so a double click cannot send two
        // requests; the finally block turns them back on whatever the outcome.
        btnLogin.IsEnabled = false;
        btnRegister.IsEnabled = false;
        try
        {
            // The base URL is read from settings again before each attempt.
            _api.UpdateBaseUrl(_settings.ApiBaseUrl);
            if (registerFirst)
            {
                try
                {
                    await _api.RegisterAsync(username, password);
                }
                catch (ApiException ex) when (ex.Code != "USER_EXISTS")
                {
                    throw;
                }
            }

            var data = await _api.LoginAsync(username, password, _settings.DeviceUid, deviceName);
            _settings.DeviceName = deviceName;
            ApplyLogin(data);
        }
        catch (Exception ex)
        {
            txtLoginError.Text = ex.Message;
        }
        finally
        {
            btnLogin.IsEnabled = true;
            btnRegister.IsEnabled = true;
        }
    }

    private async void BtnLogout_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Best effort only; local state is cleared even when this call fails.
            await _api.PostAsync<object?>("logout", null, _settings.Token);
        }
        catch
        {
            // ignore
        }

        _engine.Stop();
        StopTimer();

        _settings.Token = "";
        // With no current network saved, the next list refresh selects the first row.
        _settings.CurrentNetworkId = null;
        _settings.Save();
        txtPassword.Clear();

        MainPanel.Visibility = Visibility.Collapsed;
        LoginPanel.Visibility = Visibility.Visible;
    }

    // -------------------------------------------------------------------
    // 我的组网（列表）
    // -------------------------------------------------------------------

    private async Task RefreshNetworksAsync()
    {
        // ItemsSource is replaced with fresh server data, and setting SelectedItem then fires
        // SelectionChanged, which fills the code button and the detail line.
        try
        {
            var data = await _api.ListNetworksAsync(_settings.Token);
            lvNetworks.ItemsSource = data.Networks;

            if (data.Networks.Count > 0)
            {
                // If the saved id matches the second network, that row is selected; if the id is
                // null or the network is gone after a leave or delete, the first row is used.
                var sel = data.Networks.FirstOrDefault(n => n.Id == _settings.CurrentNetworkId) ?? data.Networks[0];
                lvNetworks.SelectedItem = sel;
            }
            else
            {
                // This is written after ItemsSource has been replaced, so clearing the selection
                // does not wipe this text.
                txtDetail.Text = "还没有组网：创建一个，或输入朋友的适配码加入。";
            }
        }
        catch (Exception ex)
        {
            txtStatusBar.Text = "刷新失败：" + ex.Message;
        }
    }

    private void LvNetworks_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (lvNetworks.SelectedItem is NetworkSummary n)
        {
            btnCopyCode.Content = n.Code;
            // The hint is reset so that a "copied" mark from another row does not linger; a null
            // AnchorPort is shown as "-".
            lblCopyHint.Text = "";
            txtDetail.Text = $"{n.Name} · 角色 {(n.Role == "owner" ? "房主" : "成员")} · 节点 {n.ServerLocation} · 锚点 {n.AnchorStatus} @ {n.ServerHost}:{n.AnchorPort?.ToString() ?? "-"} · " +
                $"虚拟IP {n.Ipv4 ?? "-"}（双击连接）";
        }
        else
        {
            btnCopyCode.Content = "------";
            lblCopyHint.Text = "";
            txtDetail.Text = "";
        }
    }

    // 点整行 T 按钮：直连这一行，不依赖选中状态
    private void BtnRowConnect_Click(object sender, RoutedEventArgs e)
    {
        // The button's DataContext is its own row. The row is selected first because
        // ConnectSelectedAsync reads only SelectedItem.
        if (sender is FrameworkElement fe && fe.DataContext is NetworkSummary n)
        {
            lvNetworks.SelectedItem = n;
            _ = ConnectSelectedAsync();
        }
    }

    private void BtnCopyCode_Click(object sender, RoutedEventArgs e)
    {
        if (lvNetworks.SelectedItem is NetworkSummary n)
        {
            Clipboard.SetText(n.Code);
            lblCopyHint.Text = "已复制 ✓";
            txtStatusBar.Text = "适配码已复制：" + n.Code;
        }
    }

    private void LvNetworks_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // With nothing selected, ConnectSelectedAsync only writes a hint to the status bar.
        _ = ConnectSelectedAsync();
    }

    private async void BtnRefreshNetworks_Click(object sender, RoutedEventArgs e) => await RefreshNetworksAsync();

    // -------------------------------------------------------------------
    // 创建 / 加入 / 退出 / 删除
    // -------------------------------------------------------------------

    private async void BtnCreate_Click(object sender, RoutedEventArgs e)
    {
        var name = txtNewName.Text.Trim();
        if (name == "")
        {
            MessageBox.Show("请先填写组网名称", "NorleRen", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            var cfg = await _api.CreateNetworkAsync(name, _settings.Token);
            txtNewName.Clear();
            // The new id is saved before the refresh, so the refresh selects the new network and
            // the connect below uses it.
            _settings.CurrentNetworkId = cfg.Id;
            _settings.Save();
            await RefreshNetworksAsync();

            // 适配码直接复制，方便发给朋友
            Clipboard.SetText(cfg.Code);
            MessageBox.Show(
                $"组网「{cfg.Name}」创建成功！\n适配码: {cfg.Code}\n\n" +
                "适配码已复制到剪贴板，发给朋友即可加入。\n现在自动连接组网（锚点启动约需 1 分钟）。",
                "NorleRen", MessageBoxButton.OK, MessageBoxImage.Information);

            // Runs after the dialog closes and may poll for up to about two minutes while the
            // anchor starts.
            await ConnectSelectedAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "创建失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void BtnJoin_Click(object sender, RoutedEventArgs e)
    {
        var code = txtCode.Text.Trim();
        if (code == "")
        {
            MessageBox.Show("请输入适配码", "NorleRen", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            var cfg = await _api.JoinNetworkAsync(code, _settings.Token);
            txtCode.Clear();
            // Same order as creating a network: save the id, refresh so the joined row is
            // selected, then connect.
            _settings.CurrentNetworkId = cfg.Id;
            _settings.Save();
            await RefreshNetworksAsync();

            MessageBox.Show("已加入组网「" + cfg.Name + "」\n分配虚拟IP: " + cfg.Ipv4, "NorleRen",
                MessageBoxButton.OK, MessageBoxImage.Information);

            await ConnectSelectedAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "加入失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void BtnLeave_Click(object sender, RoutedEventArgs e)
    {
        if (lvNetworks.SelectedItem is not NetworkSummary n)
        {
            MessageBox.Show("请先在列表中选择组网", "NorleRen");
            return;
        }

        // Owners cannot leave here; they have to delete the network instead.
        if (n.Role == "owner")
        {
            MessageBox.Show("你是房主，请使用“删除所选组网”。", "NorleRen");
            return;
        }

        try
        {
            await _api.LeaveNetworkAsync(n.Id, _settings.Token);
            // The engine is stopped only when the network just left is the one last connected. The
            // refresh then falls back to the first row, because the left network is no longer
            // listed.
            if (_settings.CurrentNetworkId == n.Id)
            {
                _engine.Stop();
                StopTimer();
            }
            await RefreshNetworksAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "退出失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        if (lvNetworks.SelectedItem is not NetworkSummary n)
        {
            MessageBox.Show("请先在列表中选择组网", "NorleRen");
            return;
        }

        if (n.Role != "owner")
        {
            MessageBox.Show("只有房主可以删除组网", "NorleRen");
            return;
        }

        // Any answer other than Yes returns before a request is sent.
        if (MessageBox.Show("确定删除组网「" + n.Name + "」吗？所有成员将无法连接。", "NorleRen",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            await _api.PostAsync<object>("network_delete", new { network_id = n.Id }, _settings.Token);
            // Same rule as leaving: the engine and timer stop only if this was the connected
            // network.
            if (_settings.CurrentNetworkId == n.Id)
            {
                _engine.Stop();
                StopTimer();
            }
            await RefreshNetworksAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "删除失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // -------------------------------------------------------------------
    // 连接 / 断开
    // -------------------------------------------------------------------

    private async void BtnConnect_Click(object sender, RoutedEventArgs e)
    {
        await ConnectSelectedAsync();
    }

    private async Task ConnectSelectedAsync()
    {
        // Connects only through the selected row, which is why the row button and the create and
        // join paths set the selection first.
        if (lvNetworks.SelectedItem is not NetworkSummary n)
        {
            txtStatusBar.Text = "请先在“我的组网”选择一个组网";
            return;
        }

        try
        {
            // 等待组网锚点就绪（最多约 2 分钟）
            int waited = 0;
            RoomConfig? cfg = null;
            while (true)
            {
                // ROOM_NOT_READY means the anchor is not up yet and the loop keeps polling; any
                // other error ends up in the outer catch.
                try
                {
                    cfg = await _api.GetNetworkConfigAsync(n.Id, _settings.Token);
                }
                catch (ApiException ex) when (ex.Code == "ROOM_NOT_READY")
                {
                    cfg = null;
                }

                if (cfg is not null && cfg.AnchorStatus == "active")
                {
                    break;
                }

                // Each pass waits 4 seconds and adds 4, so fetches happen at waited 0, 4, … 120;
                // if the fetch at 120 is still not active, about 120 seconds have passed and the
                // loop gives up.
                if (waited >= 120)
                {
                    MessageBox.Show("组网锚点启动超时，请稍后在“刷新组网”后再试一次。", "NorleRen",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                txtStatusBar.Text = $"组网锚点启动中，已等待 {waited} 秒…";
                await Task.Delay(4000);
                waited += 4;
            }

            // cfg cannot be null here, because the loop breaks only when cfg is set and its status
            // is active. The saved id comes from the returned config.
            _engine.Start(cfg);
            _settings.CurrentNetworkId = cfg.Id;
            _settings.Save();
            txtStatusBar.Text = "EasyTier 已启动，正在建立链路…";
            // The timer starts, and one refresh runs straight away so the IP and peers appear
            // without waiting for the first tick.
            _timer.Start();
            await RefreshEngineStatusAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "连接失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnDisconnect_Click(object sender, RoutedEventArgs e)
    {
        _engine.Stop();
        StopTimer();
        // Cleared here because the stopped timer will no longer overwrite these fields.
        txtLocalIp.Text = "";
        lvPeers.ItemsSource = null;
        txtStatusBar.Text = "已断开";
    }

    private void StopTimer() => _timer.Stop();

    /// <summary>定时刷新：本机虚拟IP + 对端列表。</summary>
    private async Task RefreshEngineStatusAsync()
    {
        try
        {
            // Whether the engine was stopped or exited, the timer stops itself here, so ticks do
            // not keep running against an idle engine.
            if (!_engine.IsRunning)
            {
                StopTimer();
                txtStatusBar.Text = "未连接";
                return;
            }

            txtStatusBar.Text = "运行中（链路自动择优）";

            // 本机虚拟 IP
            txtLocalIp.Text = await _engine.GetLocalIpAsync() ?? "获取中…";

            // 对端列表
            lvPeers.ItemsSource = await _engine.GetPeersAsync();
        }
        catch
        {
            // ignore
        }
    }

    private void Window_Closed(object sender, EventArgs e)
    {
        // The timer is stopped before the engine so that no tick queries an engine that is
        // shutting down; the settings are saved one last time.
        _timer.Stop();
        _engine.Stop();
        _settings.Save();
    }
}
