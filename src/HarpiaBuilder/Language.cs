namespace HarpiaBuilder;

/// <summary>
/// One language the game can be built in: its code for the build driver, the
/// name the language box shows, and its texts in the order of UiKey.
/// </summary>
internal sealed record Language(string Code, string Name, string[] Text)
{
    // The game-language box lists Strings.All directly.
    public override string ToString() => Name;
}
