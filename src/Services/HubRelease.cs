namespace ObriTix.Services;

public sealed record HubRelease(Version Version, string Text, string PageUrl);
