/*
 * Positional records carrying login results, invite lists, email settings, signup terms and email
 * action outcomes for the launcher.
 */
namespace SpaceMMO.Launcher;

public sealed record AuthResponse(
    string? Token,
    string? Username,
    string? Error,
    int ProtocolVersion = 0);

public sealed record InviteInfo(
    string Code,
    string Note,
    DateTime CreatedAt,
    string? UsedBy);

public sealed record InvitesResponse(
    bool IsAdmin,
    List<InviteInfo>? Invites);

public sealed record EmailState(
    string? Email,
    string? Pending,
    bool News,
    bool Bounced,
    bool Ask,
    bool Active = true);

public sealed record SignupInfo(
    bool Open,
    int TermsVersion,
    string? Terms,
    string? Privacy,
    int MinimumAge);

public sealed record EmailResult(
    bool Ok,
    string? Error,
    string? Message)
{
    /// <summary>
    /// Success shows Message, failure shows Error, each falling back to a fixed phrase when null;
    /// for example, Ok true with a null Message yields "Done.".
    /// </summary>
    public string Text => Ok ? (Message ?? "Done.") : (Error ?? "That did not work.");
}
