using System;
using GuitarTabBuilder.Core.Models;

namespace GuitarTabBuilder.App.Rendering;

/// <summary>
/// Translations from the runtime <see cref="Voice"/> + "all-voices-mode" pair into the
/// renderer's <see cref="OverlayVoiceKind"/>, kept next to the brush palette and composer
/// it feeds.
/// </summary>
internal static class OverlayVoiceKinds
{
	/// <summary>
	/// Map (Voice, isAllVoicesMode) → <see cref="OverlayVoiceKind"/>. AllVoices mode
	/// short-circuits to <see cref="OverlayVoiceKind.All"/> regardless of which Voice is
	/// active so the cell reads as "audible across the whole track" instead of being
	/// tinted for whichever voice happens to be the edit target.
	/// </summary>
	public static OverlayVoiceKind From(Voice voice, bool isAllVoicesMode)
	{
		// Checked before the voice switch, so an unknown Voice value does not throw in all-voices
		// mode.
		if (isAllVoicesMode)
		{
			return OverlayVoiceKind.All;
		}
		switch (voice)
		{
			case Voice.Melody:
				return OverlayVoiceKind.Melody;
			case Voice.Bass:
				return OverlayVoiceKind.Bass;
			case Voice.Other:
				return OverlayVoiceKind.Other;
			default:
				throw new ArgumentOutOfRangeException(nameof(voice), voice,
					"OverlayVoiceKinds.From: unknown Voice value.");
		}
	}
}
