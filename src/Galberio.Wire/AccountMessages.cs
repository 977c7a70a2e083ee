namespace Galberio.Wire
{
    public sealed record RegisterRequest(string Email, string Handle, string Password);

    public sealed record LoginRequest(string Email, string Password);

    /// <summary>A session the server opened: the bearer token, when it expires, and whose it is.</summary>
    public sealed record SessionGranted(string Token, long ExpiresAt, AccountIdentity Account);

    public sealed record AccountIdentity(string Id, string Handle);
}
