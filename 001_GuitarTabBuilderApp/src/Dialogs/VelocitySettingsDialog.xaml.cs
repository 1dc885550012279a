/*
 * Edits a shared PlaybackSettings object live through fourteen sliders in three groups: voice
 * base, dynamics shift and effect. The constructor fills the sliders while _suppressEvents is
 * true, so the change handlers don't write back during setup. After that, each handler copies
 * every slider of its group, rounded to an int, into the settings and raises SettingsChanged. The
 * mouse wheel steps a slider by one and a double-click restores its default. Reset writes all
 * defaults, reloads the sliders under suppression and raises a single change.
 */
using GuitarTabBuilder.Core.Playback;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GuitarTabBuilder.App.Dialogs;

/// <summary>
/// Sliders view of the voice base, dynamics shift and effect velocities. Every change is
/// written straight back to the given <see cref="PlaybackSettings"/> instance.
/// </summary>
public partial class VelocitySettingsDialog : Window
{
    private readonly PlaybackSettings _settings;
    /// <summary>
    /// Maps each slider to the default value a double-click restores; filled once by
    /// BuildSliderDefaultsTable.
    /// </summary>
    private readonly Dictionary<Slider, int> _sliderDefaults = new();
    /// <summary>
    /// Starts true so the handlers ignore the Value changes made while the constructor loads the
    /// sliders; Reset raises it again for the same reason.
    /// </summary>
    private bool _suppressEvents = true;
    /// <summary>
    /// Raised after each write-back to the settings, so listeners can react to the live values.
    /// </summary>
    public event EventHandler? SettingsChanged;

    public VelocitySettingsDialog(PlaybackSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        InitializeComponent();
        // Suppression is lifted only after the table is built and the sliders are loaded, so the
        // initial values are never copied back.
        BuildSliderDefaultsTable();
        LoadFromSettings();
        _suppressEvents = false;
    }

    private void BuildSliderDefaultsTable()
    {
        _sliderDefaults[MelodySlider] = PlaybackSettings.DefaultVoiceBaseMelody;
        _sliderDefaults[BassSlider] = PlaybackSettings.DefaultVoiceBaseBass;
        _sliderDefaults[OtherSlider] = PlaybackSettings.DefaultVoiceBaseOther;
        _sliderDefaults[PpSlider] = PlaybackSettings.DefaultDynamicsShiftPp;
        _sliderDefaults[PSlider] = PlaybackSettings.DefaultDynamicsShiftP;
        _sliderDefaults[MpSlider] = PlaybackSettings.DefaultDynamicsShiftMp;
        _sliderDefaults[MfSlider] = PlaybackSettings.DefaultDynamicsShiftMf;
        _sliderDefaults[FSlider] = PlaybackSettings.DefaultDynamicsShiftF;
        _sliderDefaults[FfSlider] = PlaybackSettings.DefaultDynamicsShiftFf;
        _sliderDefaults[AccentSlider] = PlaybackSettings.DefaultEffectAccent;
        _sliderDefaults[PalmMuteSlider] = PlaybackSettings.DefaultEffectPalmMute;
        _sliderDefaults[GhostSlider] = PlaybackSettings.DefaultEffectGhost;
        _sliderDefaults[DeadSlider] = PlaybackSettings.DefaultEffectDead;
        _sliderDefaults[HammerPullSlider] = PlaybackSettings.DefaultEffectConnection;
    }

    private void OnSliderMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not Slider slider)
        {
            return;
        }

        // Each wheel event moves the slider by exactly one unit whatever the size of Delta. For
        // example, at value 10 with Maximum 10, scrolling up clamps to 10 and nothing changes.
        var step = e.Delta > 0 ? 1 : -1;
        var next = Math.Clamp(slider.Value + step, slider.Minimum, slider.Maximum);
        if (next != slider.Value)
        {
            slider.Value = next;
        }
        // Marking the event handled stops it from bubbling on, so the wheel doesn't also scroll an
        // enclosing container.
        e.Handled = true;
    }

    private void OnSliderDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Slider slider)
        {
            return;
        }

        // Sliders missing from the table are left alone, and the event stays unhandled.
        if (!_sliderDefaults.TryGetValue(slider, out var defaultValue))
        {
            return;
        }

        if (slider.Value != defaultValue)
        {
            slider.Value = defaultValue;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Each assignment can fire a change handler that copies its whole group. Callers keep
    /// _suppressEvents true so half-loaded groups, where some sliders still hold old values, aren't
    /// written back.
    /// </summary>
    private void LoadFromSettings()
    {
        MelodySlider.Value = _settings.VoiceBaseMelody;
        BassSlider.Value = _settings.VoiceBaseBass;
        OtherSlider.Value = _settings.VoiceBaseOther;
        PpSlider.Value = _settings.DynamicsShiftPp;
        PSlider.Value = _settings.DynamicsShiftP;
        MpSlider.Value = _settings.DynamicsShiftMp;
        MfSlider.Value = _settings.DynamicsShiftMf;
        FSlider.Value = _settings.DynamicsShiftF;
        FfSlider.Value = _settings.DynamicsShiftFf;
        AccentSlider.Value = _settings.EffectAccent;
        PalmMuteSlider.Value = _settings.EffectPalmMute;
        GhostSlider.Value = _settings.EffectGhost;
        DeadSlider.Value = _settings.EffectDead;
        HammerPullSlider.Value = _settings.EffectConnection;
    }

    private void OnVoiceBaseChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressEvents)
        {
            return;
        }
        // All three sliders are read, not just the sender, so one handler serves the group.
        // Rounding turns 63.6 into 64.
        _settings.VoiceBaseMelody = (int)Math.Round(MelodySlider.Value);
        _settings.VoiceBaseBass = (int)Math.Round(BassSlider.Value);
        _settings.VoiceBaseOther = (int)Math.Round(OtherSlider.Value);
        RaiseChanged();
    }

    private void OnDynamicsShiftChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressEvents)
        {
            return;
        }
        _settings.DynamicsShiftPp = (int)Math.Round(PpSlider.Value);
        _settings.DynamicsShiftP = (int)Math.Round(PSlider.Value);
        _settings.DynamicsShiftMp = (int)Math.Round(MpSlider.Value);
        _settings.DynamicsShiftMf = (int)Math.Round(MfSlider.Value);
        _settings.DynamicsShiftF = (int)Math.Round(FSlider.Value);
        _settings.DynamicsShiftFf = (int)Math.Round(FfSlider.Value);
        RaiseChanged();
    }

    private void OnEffectChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressEvents)
        {
            return;
        }
        _settings.EffectAccent = (int)Math.Round(AccentSlider.Value);
        _settings.EffectPalmMute = (int)Math.Round(PalmMuteSlider.Value);
        _settings.EffectGhost = (int)Math.Round(GhostSlider.Value);
        _settings.EffectDead = (int)Math.Round(DeadSlider.Value);
        _settings.EffectConnection = (int)Math.Round(HammerPullSlider.Value);
        RaiseChanged();
    }

    private void OnResetClick(object sender, RoutedEventArgs e)
    {
        // Suppression stops the fourteen Value changes made by LoadFromSettings from each writing
        // settings and raising SettingsChanged.
        _suppressEvents = true;
        try
        {
            _settings.VoiceBaseMelody = PlaybackSettings.DefaultVoiceBaseMelody;
            _settings.VoiceBaseBass = PlaybackSettings.DefaultVoiceBaseBass;
            _settings.VoiceBaseOther = PlaybackSettings.DefaultVoiceBaseOther;
            _settings.DynamicsShiftPp = PlaybackSettings.DefaultDynamicsShiftPp;
            _settings.DynamicsShiftP = PlaybackSettings.DefaultDynamicsShiftP;
            _settings.DynamicsShiftMp = PlaybackSettings.DefaultDynamicsShiftMp;
            _settings.DynamicsShiftMf = PlaybackSettings.DefaultDynamicsShiftMf;
            _settings.DynamicsShiftF = PlaybackSettings.DefaultDynamicsShiftF;
            _settings.DynamicsShiftFf = PlaybackSettings.DefaultDynamicsShiftFf;
            _settings.EffectAccent = PlaybackSettings.DefaultEffectAccent;
            _settings.EffectPalmMute = PlaybackSettings.DefaultEffectPalmMute;
            _settings.EffectGhost = PlaybackSettings.DefaultEffectGhost;
            _settings.EffectDead = PlaybackSettings.DefaultEffectDead;
            _settings.EffectConnection = PlaybackSettings.DefaultEffectConnection;
            LoadFromSettings();
        }
        finally
        {
            // The finally block restores live editing even if loading throws.
            _suppressEvents = false;
        }
        // Listeners get one notification, after all defaults are in place.
        RaiseChanged();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        // Settings were written as they changed, so closing has nothing left to apply or revert.
        Close();
    }

    private void RaiseChanged()
    {
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }
}
