namespace WelroVex.Studio.Services;

/// <summary>
/// Keeps the signed-in session between starts of the program.
/// </summary>
public interface IAuthSessionStore
{
    /// <summary>
    /// Never throws and never returns null: with no saved session (or an unreadable one) the
    /// result is a signed-out <see cref="AuthSessionState"/> with empty fields.
    /// </summary>
    AuthSessionState Load();

    /// <summary>Replaces the saved session.</summary>
    void Save(AuthSessionState state);

    /// <summary>Forgets the saved session (sign-out, revoked or expired token).</summary>
    void Clear();
}
