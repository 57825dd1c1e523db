namespace EvteFen.Desktop;

/// <summary>What the user chose on the first-run welcome: to sign in afterwards, and to see the getting-started tips.</summary>
public readonly record struct WelcomeChoice(bool SignIn, bool ShowTips);
