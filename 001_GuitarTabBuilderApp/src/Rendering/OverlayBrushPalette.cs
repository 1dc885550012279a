using System;
using System.Windows.Media;
using GuitarTabBuilder.Core.Models;

namespace GuitarTabBuilder.App.Rendering;

/// <summary>
/// Pre-frozen brush pool covering every (<see cref="OverlayLayer"/>, <see cref="OverlayVoiceKind"/>)
/// combination drawn by overlays. Each brush is a fully-saturated RGB tuple
/// from <see cref="RenderConstants"/> paired with the per-layer alpha. The
/// brushes are allocated once at class-static-init time and frozen, so rendering
/// does not allocate new <c>SolidColorBrush</c> instances on every paint.
/// </summary>
internal static class OverlayBrushPalette
{
	/// <summary>
	/// Built once when the class is first used; an enum member missing from any switch below throws
	/// during that build and makes the whole class unusable.
	/// </summary>
	private static readonly Brush[,] _brushes = BuildBrushes();

	public static Brush Get(OverlayLayer layer, OverlayVoiceKind voice)
	{
		// Indexing by (int)layer assumes OverlayLayer values run from 0 upward without gaps, since
		// the array is sized by the member count.
		return _brushes[(int)layer, VoiceIndex(voice)];
	}

	private static Brush[,] BuildBrushes()
	{
		OverlayLayer[] layers = Enum.GetValues<OverlayLayer>();
		OverlayVoiceKind[] voices = Enum.GetValues<OverlayVoiceKind>();
		Brush[,] brushes = new Brush[layers.Length, voices.Length];

		foreach (OverlayLayer layer in layers)
		{
			byte alpha = LayerAlpha(layer);
			foreach (OverlayVoiceKind voice in voices)
			{
				(byte r, byte g, byte b) = VoiceRgb(voice);
				Color color = Color.FromArgb(alpha, r, g, b);
				SolidColorBrush brush = new SolidColorBrush(color);
				// Frozen brushes cannot be changed later and can be shared across threads and
				// paints.
				brush.Freeze();
				// Voice column comes from VoiceIndex, not the enum value, so the two switches must
				// list the same members.
				brushes[(int)layer, VoiceIndex(voice)] = brush;
			}
		}

		return brushes;
	}

	private static byte LayerAlpha(OverlayLayer layer)
	{
		switch (layer)
		{
			case OverlayLayer.CursorSlotBackground:
				return RenderConstants.OverlayAlphaCursorSlot;
			case OverlayLayer.SelectionRange:
				return RenderConstants.OverlayAlphaSelectionRange;
			case OverlayLayer.CursorStringBar:
				return RenderConstants.OverlayAlphaCursorStringBar;
			case OverlayLayer.NoteHighlight:
				return RenderConstants.OverlayAlphaNoteHighlight;
			default:
				// Catch-all for new OverlayLayer members added later — silent fallback would
				// otherwise paint every new layer at zero alpha and produce a confusing
				// "feature missing" symptom. Throwing here surfaces the gap immediately.
				throw new ArgumentOutOfRangeException(nameof(layer), layer,
					"OverlayBrushPalette: unknown OverlayLayer value. Add the new layer to LayerAlpha.");
		}
	}

	private static (byte r, byte g, byte b) VoiceRgb(OverlayVoiceKind voice)
	{
		switch (voice)
		{
			case OverlayVoiceKind.Melody:
				return RenderConstants.OverlayVoiceRgbMelody;
			case OverlayVoiceKind.Bass:
				return RenderConstants.OverlayVoiceRgbBass;
			case OverlayVoiceKind.Other:
				return RenderConstants.OverlayVoiceRgbOther;
			case OverlayVoiceKind.All:
				return RenderConstants.OverlayVoiceRgbAll;
			default:
				throw new ArgumentOutOfRangeException(nameof(voice), voice,
					"OverlayBrushPalette: unknown OverlayVoiceKind value. Add the new voice to VoiceRgb.");
		}
	}

	private static int VoiceIndex(OverlayVoiceKind voice)
	{
		switch (voice)
		{
			case OverlayVoiceKind.Melody:
				return 0;
			case OverlayVoiceKind.Bass:
				return 1;
			case OverlayVoiceKind.Other:
				return 2;
			case OverlayVoiceKind.All:
				return 3;
			default:
				throw new ArgumentOutOfRangeException(nameof(voice), voice,
					"OverlayBrushPalette: unknown OverlayVoiceKind value. Add the new voice to VoiceIndex.");
		}
	}
}
