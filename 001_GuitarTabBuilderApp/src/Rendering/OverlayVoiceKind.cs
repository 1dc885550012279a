namespace GuitarTabBuilder.App.Rendering;

/// <summary>
/// Which voice(s) of a beat an overlay highlight should draw marks on.
/// </summary>
public enum OverlayVoiceKind
{
    /// <summary>Beat addresses the melody voice.</summary>
    Melody = 0,

    /// <summary>Beat addresses the bass voice.</summary>
    Bass = 1,

    /// <summary>Beat addresses a voice that does not belong to the melody or bass groups.</summary>
    Other = 2,

    /// <summary>Beat addresses any voice regardless of assignment.</summary>
    All = 3,
}
