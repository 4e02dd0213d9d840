namespace WelroVex.Studio.Domain.Settings;

/// <summary>
/// Permission names of staff accounts, as the backend lists them in the account's permissions
/// (same form as "sessions.manage", "scripts.edit", "avatars.edit"). Owners hold every permission.
/// </summary>
public static class Rbac
{
    /// <summary>Create content with AI (the AI live room).</summary>
    public const string PermAiCreate = "ai.create";
}
