/*
 * Tracks, for each staff area, side, voice, measure and beat, the outermost Y reached outside the
 * staff. Update keeps only the more extreme value. GetWorstInRange reads the most extreme value
 * across several beats, and UpdateRange writes one value to each of them, so an element spanning
 * beats can be placed beyond all of them. Clear drops every entry.
 */
using System.Collections.Generic;
using GuitarTabBuilder.Core.Models;

namespace GuitarTabBuilder.App.Rendering;

public sealed class OutsideStaffLedger
{
    /// <summary>
    /// A missing key means nothing has been recorded for that beat yet.
    /// </summary>
    private readonly Dictionary<Key, double> _data = new();

    public double? Get(StaffArea area, StaffSide side, Voice voice, int measureIdx, int beatIdx)
    {
        return _data.TryGetValue(new Key(area, side, voice, measureIdx, beatIdx), out var y) ? y : null;
    }

    public void Update(StaffArea area, StaffSide side, Voice voice, int measureIdx, int beatIdx, double outerY)
    {
        var key = new Key(area, side, voice, measureIdx, beatIdx);
        if (!_data.TryGetValue(key, out var existing))
        {
            _data[key] = outerY;
            return;
        }

        // Above: outermost = smaller Y, below: outermost = larger Y
        var isImprovement = side == StaffSide.Above ? outerY < existing : outerY > existing;
        // Ties keep the stored value; e.g. Above with 10 stored, 8 replaces it but 12 does not.
        if (isImprovement)
            _data[key] = outerY;
    }

    /// <summary>Get worst outer Y across a range of beats (min for above, max for below).</summary>
    public double? GetWorstInRange(StaffArea area, StaffSide side, Voice voice,
        System.Collections.Generic.IEnumerable<(int MeasureIdx, int BeatIdx)> beats)
    {
        double? worst = null;
        foreach (var (mIdx, bIdx) in beats)
        {
            var y = Get(area, side, voice, mIdx, bIdx);
            // Beats without an entry are skipped; if none have one, the result stays null.
            if (y == null) continue;
            if (worst == null)
                worst = y;
            else if (side == StaffSide.Above && y < worst)
                worst = y;
            else if (side != StaffSide.Above && y > worst)
                worst = y;
        }
        return worst;
    }

    /// <summary>Update all beats in a range with the same outer Y.</summary>
    public void UpdateRange(StaffArea area, StaffSide side, Voice voice,
        System.Collections.Generic.IEnumerable<(int MeasureIdx, int BeatIdx)> beats, double outerY)
    {
        // Each beat goes through Update, so a beat already further out keeps its own value.
        foreach (var (mIdx, bIdx) in beats)
            Update(area, side, voice, mIdx, bIdx, outerY);
    }

    public void Clear() => _data.Clear();

    /// <summary>
    /// Record struct equality and hashing cover all five fields.
    /// </summary>
    private readonly record struct Key(StaffArea Area, StaffSide Side, Voice Voice, int MeasureIdx, int BeatIdx);
}
