// Stand-in for the Seltetix member service client. The real client talks to the maker's member
// and licence service, which no registry serves and this machine cannot reach. This stand-in keeps
// sign-in within the running process, uses no network, and never grants a licence or a module.
namespace Seltetix.MemberClient;

public sealed class SeltetixMemberOptions
{
    public string ProductName { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public string AppVersion { get; set; } = string.Empty;
    public string RegisterUrl { get; set; } = "https://dortebex.com/register";
    public string LoginUrl { get; set; } = "https://dortebex.com/login";
}

public sealed class SeltetixMemberState
{
    public bool IsLoggedIn { get; init; }
    /// <summary>
    /// Always false: the stand-in has no licence service to grant one.
    /// </summary>
    public bool IsEntitled => false;
    public bool IsOffline { get; init; }
    public string Account { get; init; } = string.Empty;
    public string Nickname { get; init; } = string.Empty;
    public string AvatarUrl { get; init; } = string.Empty;
    public string ExpireAt { get; init; } = string.Empty;
    public string PurchaseUrl { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;

    public bool CanUseModule(string module) => false;
}

public sealed class SeltetixMemberClient : IDisposable
{
    private SeltetixMemberState _state = new();

    public SeltetixMemberClient(SeltetixMemberOptions options)
    {
        Options = options;
    }

    public SeltetixMemberOptions Options { get; }

    /// <summary>
    /// Nothing is stored between runs, so the program starts signed out.
    /// </summary>
    public Task<SeltetixMemberState> RestoreAsync() => Task.FromResult(_state);

    public Task<SeltetixMemberState> LoginAsync(string account, string password)
    {
        _state = new SeltetixMemberState
        {
            IsLoggedIn = true,
            Account = account,
            Message = "登录成功，但该账号尚未开通本产品授权。"
        };
        return Task.FromResult(_state);
    }

    public Task<SeltetixMemberState> RefreshEntitlementAsync() => Task.FromResult(_state);

    public Task LogoutAsync()
    {
        _state = new SeltetixMemberState();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
    }
}
