/*
 * Immutable user preferences for theme, sound font and effect toolbar position, with one shared
 * default instance.
 */
using GuitarTabBuilder.Core.Playback;

namespace GuitarTabBuilder.App.AppState;

public sealed record AppPreferences(
    AppTheme Theme,
    SoundFontKind SoundFont,
    EffectToolbarPosition EffectToolbarPosition = EffectToolbarPosition.Left)
{
    /// <summary>
    /// Light theme, FluidR3 sound font and left toolbar; callers derive changes through "with"
    /// copies.
    /// </summary>
    public static AppPreferences Default { get; } = new(AppTheme.Light, SoundFontKind.FluidR3, EffectToolbarPosition.Left);
}
