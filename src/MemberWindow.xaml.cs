/*
 * Lets a user log in, refresh or drop a membership entitlement through a SeltetixMemberClient, and
 * shows the resulting SeltetixMemberState. Each async handler first calls SetBusy to lock controls
 * and show progress, awaits the client, stores the returned state in MemberState, and calls
 * ShowState to switch between the login and account panels. The finally blocks pass the message
 * area's current text back into SetBusy, so whatever ShowState or a catch just wrote stays visible
 * once the controls are re-enabled. Register and purchase buttons send their links through
 * OpenTrustedUrl, which launches only absolute HTTPS links on one fixed host or its subdomains.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using Seltetix.MemberClient;

namespace LordaVik;

public partial class MemberWindow : Window
{
    private readonly SeltetixMemberClient memberClient;

    /// <summary>
    /// Replaced wholesale by each login, refresh or logout, and readable from outside the window.
    /// </summary>
    public SeltetixMemberState MemberState { get; private set; }

    /// <summary>
    /// Shows the passed-in state at once, so a window opened with a logged-in state goes straight
    /// to the account panel.
    /// </summary>
    public MemberWindow(SeltetixMemberClient memberClient, SeltetixMemberState memberState)
    {
        InitializeComponent();
        this.memberClient = memberClient;
        MemberState = memberState;
        ShowState();
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        var account = AccountTextBox.Text.Trim();
        var password = PasswordInput.Password;
        // The account is trimmed first, so whitespace-only input is rejected, but the password is
        // checked untrimmed.
        if (account.Length == 0 || password.Length == 0)
        {
            MessageTextBlock.Text = "请输入会员账号和密码。";
            return;
        }
        SetBusy(true, "正在安全登录并验证授权……");
        try
        {
            // Only network failures and timeouts are caught; on them MemberState keeps its
            // previous value and the password stays in the box for a retry.
            MemberState = await memberClient.LoginAsync(account, password);
            PasswordInput.Clear();
            ShowState();
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            MessageTextBlock.Text = "暂时无法连接会员服务器，请检查网络后重试。";
        }
        finally { SetBusy(false, MessageTextBlock.Text); }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true, "正在刷新授权……");
        try
        {
            MemberState = await memberClient.RefreshEntitlementAsync();
            ShowState();
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            MessageTextBlock.Text = "暂时无法连接会员服务器。";
        }
        finally { SetBusy(false, MessageTextBlock.Text); }
    }

    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true, "正在退出……");
        // After the client call completes, the window builds a fresh logged-out state itself
        // instead of taking one from the client.
        await memberClient.LogoutAsync();
        MemberState = new SeltetixMemberState { Message = "已退出登录。" };
        ShowState();
        SetBusy(false, MemberState.Message);
    }

    private void Register_Click(object sender, RoutedEventArgs e) => OpenTrustedUrl(memberClient.Options.RegisterUrl);
    /// <summary>
    /// When the current state has no purchase link, such as after logout, the login URL from the
    /// client options is opened instead.
    /// </summary>
    private void Purchase_Click(object sender, RoutedEventArgs e)
        => OpenTrustedUrl(string.IsNullOrWhiteSpace(MemberState.PurchaseUrl) ? memberClient.Options.LoginUrl : MemberState.PurchaseUrl);

    // 仅允许打开会员站点及其子域名的 HTTPS 链接，防止授权接口被篡改为钓鱼页。
    private static void OpenTrustedUrl(string url)
    {
        // The link must parse as absolute, use HTTPS, and have a host equal to the fixed domain or
        // ending in a dot plus that domain; the leading dot refuses hosts that merely end in the
        // same letters.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || (!uri.Host.Equals("dortebex.com", StringComparison.OrdinalIgnoreCase)
                && !uri.Host.EndsWith(".dortebex.com", StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show("会员链接无效，已阻止打开。", "安全提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // UseShellExecute makes the shell open the link with the default handler instead of trying
        // to start it as a program.
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }

    private void ShowState()
    {
        LoginPanel.Visibility = MemberState.IsLoggedIn ? Visibility.Collapsed : Visibility.Visible;
        AccountPanel.Visibility = MemberState.IsLoggedIn ? Visibility.Visible : Visibility.Collapsed;
        if (!MemberState.IsLoggedIn)
        {
            MessageTextBlock.Text = MemberState.Message;
            return;
        }
        // Falls back to the account when the nickname is blank; the avatar shows the first
        // character of that name, or a fixed placeholder if both are blank.
        var name = string.IsNullOrWhiteSpace(MemberState.Nickname) ? MemberState.Account : MemberState.Nickname;
        AccountNameTextBlock.Text = name;
        AccountIdTextBlock.Text = "账号：" + MemberState.Account;
        AccountAvatarTextBlock.Text = string.IsNullOrWhiteSpace(name) ? "轻" : name[..1];
        // Full access needs both an entitlement and the AllFeatures module; an entitlement without
        // the module gets a different text from no entitlement, and the purchase button shows in
        // both cases.
        var allowed = MemberState.IsEntitled && MemberState.CanUseModule("AllFeatures");
        EntitlementTextBlock.Text = allowed
            ? "授权有效 · 到期时间：" + FormatExpireAt(MemberState.ExpireAt) + (MemberState.IsOffline ? " · 离线宽限中" : "")
            : MemberState.IsEntitled ? "当前授权未包含主体裁切功能，请刷新授权或联系轻稳堂。" : "当前账号尚未开通本产品，价格为 99 元/年/台。";
        PurchaseButton.Visibility = allowed ? Visibility.Collapsed : Visibility.Visible;
        MessageTextBlock.Text = MemberState.Message;
    }

    /// <summary>
    /// Only the login button and the account panel are disabled; the account and password inputs
    /// stay editable while busy.
    /// </summary>
    private void SetBusy(bool busy, string message)
    {
        LoginButton.IsEnabled = !busy;
        AccountPanel.IsEnabled = !busy;
        MessageTextBlock.Text = message;
    }

    /// <summary>
    /// Parses the server string as a DateTimeOffset and shows its local calendar date, which can
    /// differ by a day from the UTC date; unparsable or empty values show a fixed fallback text.
    /// </summary>
    private static string FormatExpireAt(string value)
        => DateTimeOffset.TryParse(value, out var date) ? date.ToLocalTime().ToString("yyyy-MM-dd") : "以会员后台为准";
}
