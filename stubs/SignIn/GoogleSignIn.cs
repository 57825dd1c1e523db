// Stand-in for the Google sign-in service. Sign-in services are outside this source and are not rebuilt:
// this plain stand-in lets the program's code run, and every sign-in ends as not signed in.
namespace GoogleSignIn;

/// <summary>The outcome of a sign-in: the account's e-mail address when signed in, else why not.</summary>
public sealed record SignInResult(bool SignedIn, string? Account, string Message);

public static class GoogleSignInService
{
    public static Task<SignInResult> SignInAsync() =>
        Task.FromResult(new SignInResult(false, null, "Google sign-in is not available in this build."));
}
