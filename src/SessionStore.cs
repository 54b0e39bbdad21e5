using System.Security.Cryptography;
using System.Text;

namespace SpaceMMO.Launcher;

// The saved login: username and session token.
// DPAPI keeps the file bound to the OS user account, so it does not travel.
public static class SessionStore
{
    public static (string user, string token)? Load()
    {
        try
        {
            if (!File.Exists(Paths.Session)) return null;
            // Unprotect throws for data sealed by another Windows user, and the catch turns that
            // into null.
            var clear = ProtectedData.Unprotect(File.ReadAllBytes(Paths.Session), null,
                DataProtectionScope.CurrentUser);
            var parts = Encoding.UTF8.GetString(clear).Split('\n');
            // A username or token containing a newline splits into more than two parts, so the
            // file then loads as no saved session.
            return parts.Length == 2 ? (parts[0], parts[1]) : null;
        }
        catch
        {
            return null; // corrupt or moved to another account: ask again
        }
    }

    public static void Save(string username, string token)
    {
        // The folder must exist first or WriteAllBytes throws.
        Directory.CreateDirectory(Paths.Data);
        var clear = Encoding.UTF8.GetBytes(username + "\n" + token);
        File.WriteAllBytes(Paths.Session,
            ProtectedData.Protect(clear, null, DataProtectionScope.CurrentUser));
    }

    public static void Clear()
    {
        if (File.Exists(Paths.Session)) File.Delete(Paths.Session);
    }
}
