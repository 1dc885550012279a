using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace GuitarTabBuilder.App.Rendering;

/// <summary>
/// Collects overlay-paint commands during a single <c>OnRender</c> pass and applies them in
/// layer order so the double-tint suppression rule is enforced by the data, not by call-site
/// coordination.
///
/// <para><b>Suppression rule.</b> When any
/// <see cref="OverlayLayer.SelectionRange"/> or <see cref="OverlayLayer.NoteHighlight"/>
/// command is queued for the current pass, every
/// <see cref="OverlayLayer.CursorStringBar"/> and
/// <see cref="OverlayLayer.CursorSlotBackground"/> command is dropped before flush — so the
/// brighter selection tint and the dimmer cursor-slot tint don't stack on top of each other
/// inside the same cell.</para>
///
/// <para><see cref="Reset"/> clears any commands left over from a previous pass. The composer
/// holds no resources of its own.</para>
/// </summary>
internal sealed class OverlayLayerComposer
{
	private readonly List<OverlayPaintCommand> _commands = new List<OverlayPaintCommand>();

	/// <summary>Drop every queued command, so commands from the previous paint can't leak
	/// into the next.</summary>
	public void Reset()
	{
		_commands.Clear();
	}

	/// <summary>Queue one overlay rect. Empty / zero-area bounds are dropped silently — the
	/// caller can pass through the slot rect unconditionally and let the composer skip
	/// degenerate rects rather than threading "if (rect.Width > 0)" through every call site.</summary>
	public void Add(OverlayLayer layer, Rect bounds, Brush brush)
	{
		if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
		{
			return;
		}
		_commands.Add(new OverlayPaintCommand(layer, bounds, brush));
	}

	/// <summary>
	/// Apply the suppression rule, sort by layer, and flush queued commands to
	/// <paramref name="dc"/> as <c>DrawRectangle</c> calls. Sort is performed once at
	/// flush time rather than at insertion so random call-site interleaving is fine.
	/// </summary>
	public void Draw(DrawingContext dc)
	{
		// Sorts and prunes the live list in place, so cursor commands dropped here stay gone until
		// Reset.
		ApplyExclusionAndSort(_commands);

		foreach (OverlayPaintCommand cmd in _commands)
		{
			// Later commands paint over earlier ones, so higher OverlayLayer ordinals end up on
			// top.
			dc.DrawRectangle(cmd.Brush, null, cmd.Bounds);
		}
	}

	/// <summary>Test hook — return a snapshot of the current queue (post-suppression, post-sort)
	/// without flushing it to a DrawingContext.</summary>
	internal IReadOnlyList<OverlayPaintCommand> SnapshotForTest()
	{
		List<OverlayPaintCommand> snapshot = new List<OverlayPaintCommand>(_commands);
		ApplyExclusionAndSort(snapshot);
		return snapshot.AsReadOnly();
	}

	/// <summary>
	/// Pure list transform: drop every cursor-layer command if any selection / note-highlight
	/// command is present, then sort the remaining commands by their <see cref="OverlayLayer"/>
	/// ordinal. Shared by <see cref="Draw"/> and <see cref="SnapshotForTest"/> so both follow
	/// the same rule.
	/// </summary>
	private static void ApplyExclusionAndSort(List<OverlayPaintCommand> list)
	{
		bool hasSelectionOrHighlight = false;
		foreach (OverlayPaintCommand cmd in list)
		{
			// Any one selection or highlight rect anywhere in the pass removes every cursor rect,
			// not only those in overlapping cells.
			if (cmd.Layer == OverlayLayer.SelectionRange || cmd.Layer == OverlayLayer.NoteHighlight)
			{
				hasSelectionOrHighlight = true;
				break;
			}
		}

		if (hasSelectionOrHighlight)
		{
			list.RemoveAll(c =>
				c.Layer == OverlayLayer.CursorStringBar ||
				c.Layer == OverlayLayer.CursorSlotBackground);
		}

		// Sort is not stable, so the order of commands within one layer is not kept.
		list.Sort((a, b) => ((int)a.Layer).CompareTo((int)b.Layer));
	}
}
