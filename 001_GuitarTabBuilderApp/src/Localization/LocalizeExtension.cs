using System;
using System.Windows;
using System.Windows.Markup;

namespace GuitarTabBuilder.App.Localization;

/// <summary>
/// XAML markup extension that resolves a string from <see cref="Strings"/> at
/// the time the element's property is set.
/// <para>
/// Two usage shapes:
/// - <c>Content=&quot;{loc:Localize Lib.Menu.File}&quot;</c> sets Content to the
///   localised string directly.
/// - <c>ToolTip=&quot;{loc:Localize Lib.Menu.New, ForTooltip=True}&quot;</c>
///   additionally strips access-key underscores.
/// </para>
/// </summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class LocalizeExtension : MarkupExtension
{
    /// <summary>Lookup key of the string to display.</summary>
    public String? Key { get; set; }

    /// <summary>
    /// When true, access-key underscores (<c>_</c>) are removed before the
    /// string is returned as a ToolTip value.
    /// </summary>
    public Boolean ForTooltip { get; set; }

    public LocalizeExtension() { }

    /// <param name="key">Lookup key (e.g. <c>&quot;Lib.Menu.File&quot;</c>).</param>
    public LocalizeExtension(String key) => this.Key = key;

    public override Object ProvideValue(IServiceProvider serviceProvider)
    {
        // A missing key yields an empty string so XAML loading does not fail.
        if (this.Key is null) return String.Empty;

        // The text is resolved once, when the property is set; changing the language later does
        // not update it.
        var current = Strings.Get(this.Key);
        return this.ForTooltip ? StripAccessKey(current) : current;
    }

    private static String StripAccessKey(String s)
    {
        // Every underscore is removed, including literal ones that are not access-key markers.
        return s.Replace("_", String.Empty);
    }
}
