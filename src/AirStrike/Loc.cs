/*
 * Thin wrapper that localizes a token, with its arguments, through the game's Localization
 * instance.
 */
namespace AirStrike;

internal static class Loc
{
    public static string T(string token, params string[] args) => Localization.instance.Localize(token, args);
}
