/*
 * Builds a key's display text by joining its tonic name and a localized major or minor word.
 */
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.App.Localization;

public static class KeySignatureFormatter
{
    public static string Display(KeySignature key)
    {
        // Any mode other than Major gets the minor string.
        var modeWord = Strings.Get(key.Mode == KeyMode.Major
            ? "KeyMode.Major"
            : "KeyMode.Minor");
        return key.TonicName + " " + modeWord;
    }
}
