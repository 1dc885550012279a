/*
 * Ranks likely chord symbols for a set of sounding pitch classes. Estimate collects root
 * hypotheses from the pitch classes and the optional bass, and reads the root and type of the
 * previous chord symbol. It then has EnumerateCandidates try every type and tension template on
 * each root. Each template that fits is scored by ScoreCandidate (bass position, KeyFitBonus,
 * progression from the previous chord, simplicity and naming bonuses), then adjusted for extra
 * notes and an aug/dim bonus. If nothing fits and a bass is known, plain chords on the bass are
 * scored instead. Results are merged per symbol, sorted by score and cut to TopCandidateCount.
 */
using System;
using System.Collections.Generic;

namespace GuitarTabBuilder.Core.Music;

/// <summary>
/// Estimates guitar chord symbols from voiced pitch classes (ASCII-only GP open symbol format).
/// </summary>
public static class ChordEstimator
{
    // ------------------------------------------------------------------
    // Tunable scoring constants
    // ------------------------------------------------------------------

    /// <summary>Maximum number of candidates returned.</summary>
    public const int TopCandidateCount = 3;

    /// <summary>Maximum number of unexpected extra pitch classes.</summary>
    private const int MaxExtraCount = 2;

    /// <summary>Penalty per unexpected extra pitch class.</summary>
    private const int ExtraPenalty = 8;

    /// <summary>
    /// Bass weights fall from root through third, fifth and seventh, and a bass outside the chord
    /// costs points, so the bass is usually the strongest single signal.
    /// </summary>
    private const int ScoreBassIsRoot = 30;
    private const int ScoreBassIsThird = 10;
    private const int ScoreBassIsFifth = 8;
    private const int ScoreBassIsSeventh = 5;
    private const int ScoreBassOtherChordTone = 3;
    private const int ScoreBassNonChordTone = -15;
    /// <summary>
    /// The key-fit bonuses come from KeyFitBonus, and only one of them applies per candidate
    /// because it returns at the first match.
    /// </summary>
    private const int ScoreDiatonicBonus = 20;
    private const int ScoreModalMixtureBonus = 10;
    private const int ScoreSecondaryDominantBonus = 10;
    private const int ScoreSameChordBassChange = 25;
    private const int ScoreVToICadence = 15;
    private const int ScoreWeakCadence = 10;
    private const int ScoreSimplicityBonus = 5;
    private const int ScoreTensionPresencePenalty = 2;
    private const int ScoreCompleteVoicing = 3;
    private const int ScoreTensionNamingBonus = 3;
    /// <summary>
    /// Large enough to outweigh the 8-point penalty for the extra perfect fifth. With C E G G# on
    /// root C, aug nets 40 - 8 = +32 on top of its other score.
    /// </summary>
    private const int ScoreAugDimRecognitionBonus = 40;

    // ------------------------------------------------------------------
    // Public API
    // ------------------------------------------------------------------

    /// <summary>
    /// Estimate candidate chord symbols, returning up to <see cref="TopCandidateCount"/> results
    /// sorted by descending score.
    /// </summary>
    public static IReadOnlyList<ChordCandidate> Estimate(ChordEstimationContext context)
    {
        // Duplicate pitch classes collapse here. An empty set returns no candidates, even when a
        // bass is given, so the bass fallback below never runs for it.
        var pcSet = new HashSet<int>(context.PitchClasses);
        if (pcSet.Count == 0)
            return Array.Empty<ChordCandidate>();

        // Hypotheses: include user-provided bass as a root hypothesis.
        var rootHypotheses = new HashSet<int>(pcSet);
        // The bass becomes a root hypothesis even when it is not among the played pitch classes,
        // so chords rooted on an unvoiced bass are still tried.
        if (context.BassPitchClass is int userBass)
            rootHypotheses.Add(userBass);

        // When the symbol is missing or unparsable, prevRoot stays -1, which turns off all
        // progression scoring in ScoreCandidate.
        TryParsePreviousChord(context.PreviousChordSymbol, out var prevRoot, out var prevType);

        // Enumerate candidates with the main (maxExtras) extra-pitch policy.
        var list = EnumerateCandidates(pcSet, rootHypotheses, context, prevRoot, prevType, maxExtras: MaxExtraCount);

        // If nothing matched, fall back to plain chord types rooted on the bass.
        if (list.Count == 0 && context.BassPitchClass is int fallbackBass)
        {
            // Ignores the played notes and scores only bass-as-root, key fit and simplicity. For
            // example, in key C with bass G, type "" gets 30 + 20 + 5 = 55.
            foreach (var type in new[] { "", "m", "7", "m7", "maj7" })
            {
                var score = ScoreBassIsRoot + KeyFitBonus(fallbackBass, type, context.Key) + ScoreSimplicityBonus;
                list.Add(new ChordCandidate
                {
                    RootSemitone = fallbackBass,
                    TypeAscii = type,
                    TensionAscii = "",
                    BassSemitone = fallbackBass,
                    Score = score
                });
            }
        }

        // Deduplicate to one candidate per (root, type, tension) keeping the max score.
        // This removes root/bassInHypotheses variants that produce identical symbols.
        var deduped = new Dictionary<(int root, string type, string tension), ChordCandidate>();
        // Keeps the highest score per (root, type, tension). On equal scores the first one seen
        // stays. Bass is not part of the key.
        foreach (var c in list)
        {
            var key = (c.RootSemitone, c.TypeAscii, c.TensionAscii);
            if (!deduped.TryGetValue(key, out var existing) || c.Score > existing.Score)
                deduped[key] = c;
        }

        var sorted = new List<ChordCandidate>(deduped.Values);
        // List.Sort is not stable, so the order among candidates with equal scores is not
        // guaranteed.
        sorted.Sort((a, b) => b.Score.CompareTo(a.Score));
        if (sorted.Count > TopCandidateCount)
            sorted.RemoveRange(TopCandidateCount, sorted.Count - TopCandidateCount);
        return sorted;
    }

    // ------------------------------------------------------------------
    // Core enumeration
    // ------------------------------------------------------------------

    private static List<ChordCandidate> EnumerateCandidates(
        HashSet<int> pcSet,
        HashSet<int> rootHypotheses,
        ChordEstimationContext context,
        int prevRoot,
        string prevType,
        int maxExtras)
    {
        // For each root hypothesis, every type/tension pair is tried. A pair survives when at most
        // maxExtras played intervals fall outside it and no required interval other than the fifth
        // is missing.
        var list = new List<ChordCandidate>();

        foreach (var root in rootHypotheses)
        {
            // Convert actual pitch classes to root-relative intervals.
            var relative = new HashSet<int> { 0 };
            // Adding 12 before the modulo keeps the result in 0..11, since C# % can return
            // negatives. For example, pc 4 with root 9 gives (4 - 9 + 12) % 12 = 7. The root
            // itself (0) always counts as present.
            foreach (var pc in pcSet)
                relative.Add(((pc - root) + 12) % 12);

            foreach (var (type, typeIntervals) in Types)
            {
                foreach (var (tension, tensionInterval) in Tensions)
                {
                    // A tension already contained in the type is skipped. For example, "9" is not
                    // tried on type "9", and "b5" is not tried on "dim" because 6 is already a dim
                    // tone.
                    if (tensionInterval >= 0 && Array.IndexOf(typeIntervals, tensionInterval) >= 0)
                        continue;
                    // Altered fifths on a plain major triad are covered by other templates — skip.
                    if (type == "" && (tension == "#5" || tension == "b5")) continue;
                    // 'b5' on a minor triad duplicates the dim template — skip.
                    if (type == "m" && (tension == "b5")) continue;

                    // The full interval set the template expects: the root, the type's intervals
                    // and the tension, if there is one.
                    var expected = new HashSet<int> { 0 };
                    foreach (var iv in typeIntervals) expected.Add(iv);
                    if (tensionInterval >= 0) expected.Add(tensionInterval);

                    // Played intervals the template does not expect. With C E G B on a C major
                    // triad, B is one extra and the triad survives with an 8-point penalty.
                    int extraCount = 0;
                    foreach (var iv in relative)
                        if (!expected.Contains(iv)) extraCount++;
                    if (extraCount > maxExtras) continue;

                    // Reject candidates with non-omittable missing intervals.
                    bool hasNonOmittableMissing = false;
                    int missingCount = 0;
                    // Only the perfect fifth may be absent. The loop stops at the first other
                    // missing interval, so a surviving candidate has missingCount of 0 or 1.
                    foreach (var iv in expected)
                    {
                        if (!relative.Contains(iv))
                        {
                            missingCount++;
                            if (!OmittableIntervals.Contains(iv))
                            {
                                hasNonOmittableMissing = true;
                                break;
                            }
                        }
                    }
                    if (hasNonOmittableMissing) continue;

                    // Gets the base score from bass, key, progression and naming rules. The
                    // extra-note and aug/dim adjustments below are applied on top of it.
                    int score = ScoreCandidate(root, type, tension, typeIntervals, tensionInterval,
                        context.BassPitchClass, context.Key, prevRoot, prevType, missingCount);

                    // Penalty for extras actually played (different from omittable-missing).
                    if (extraCount > 0)
                        score -= extraCount * ExtraPenalty;

                    // Reward aug/dim triads when the altered fifth sounds alongside the perfect fifth.
                    if (tension == "" && relative.Contains(7))
                    {
                        if (type == "aug" && relative.Contains(8)) score += ScoreAugDimRecognitionBonus;
                        if (type == "dim" && relative.Contains(6)) score += ScoreAugDimRecognitionBonus;
                    }

                    // BassSemitone is copied from the context for every candidate and may be null.
                    list.Add(new ChordCandidate
                    {
                        RootSemitone = root,
                        TypeAscii = type,
                        TensionAscii = tension,
                        BassSemitone = context.BassPitchClass,
                        Score = score
                    });
                }
            }
        }

        return list;
    }

    private static int ScoreCandidate(int root, string type, string tension,
        int[] typeIntervals, int tensionInterval, int? bass, KeySignature key,
        int prevRoot, string prevType, int missingCount)
    {
        int score = 0;

        // -- Bass proximity (primary signal) ------------------------------
        if (bass is int b)
        {
            // The bass interval above the candidate root. For example, bass E over root C gives 4,
            // a third worth +10.
            int bassInterval = ((b - root) + 12) % 12;

            // Intervals 3/4, 7 and 10/11 earn their weights whether or not the template contains
            // them. Only other intervals are checked against the template, for example a sus4 with
            // 5 in the bass gets +3.
            if (bassInterval == 0)
                score += ScoreBassIsRoot;
            else if (bassInterval == 3 || bassInterval == 4)
                score += ScoreBassIsThird;
            else if (bassInterval == 7)
                score += ScoreBassIsFifth;
            else if (bassInterval == 10 || bassInterval == 11)
                score += ScoreBassIsSeventh;
            else
            {
                bool isChordTone = bassInterval == tensionInterval
                    || Array.IndexOf(typeIntervals, bassInterval) >= 0;
                score += isChordTone ? ScoreBassOtherChordTone : ScoreBassNonChordTone;
            }
        }

        // -- Key fit ------------------------------------------------------
        score += KeyFitBonus(root, type, key);

        // -- Harmonic progression -----------------------------------------
        if (prevRoot >= 0)
        {
            // Rewards keeping the previous chord while the bass moves away from its root.
            if (prevRoot == root && prevType == type && bass is int bVal && bVal != root)
                score += ScoreSameChordBassChange;

            // Movement is measured from the key tonic. In key C, a G followed by a C gives prevRel
            // 7 and curRel 0, worth +15. D to G and F to C are each worth +10.
            int tonic = key.TonicSemitone;
            int prevRel = ((prevRoot - tonic) + 12) % 12;
            int curRel = ((root - tonic) + 12) % 12;

            if (prevRel == 7 && curRel == 0)
                score += ScoreVToICadence;
            else if (prevRel == 2 && curRel == 7)
                score += ScoreWeakCadence;
            else if (prevRel == 5 && curRel == 0)
                score += ScoreWeakCadence;
        }

        // -- Simplicity ---------------------------------------------------
        if (tension.Length == 0 && (type == "" || type == "m" || type == "7" || type == "m7" || type == "maj7"))
            score += ScoreSimplicityBonus;

        // Any tension costs 2, so a triad that fits just as well outranks the same chord with a
        // tension.
        if (tension.Length > 0)
            score -= ScoreTensionPresencePenalty;

        // A voicing with nothing missing, including the fifth, gets a small bonus.
        if (missingCount == 0)
            score += ScoreCompleteVoicing;

        score += TensionNamingBonus(type, tension);

        return score;
    }

    /// <summary>
    /// Bonus for conventional idiomatic label combinations:
    ///   #11 on maj7/maj/6/add9/9, b5 on dim/m7b5/7/9, b13 on minor chords,
    ///   #5 on major/7/9 chords, 9/11/13 on minor chords.
    /// Caller filters #5/b5 redundancies at enumeration time, so this is additive
    /// on top of whichever candidate actually matches played pitch-classes.
    /// </summary>
    private static int TensionNamingBonus(string type, string tension)
    {
        // Returns +3 for the first matching label pair and 0 otherwise. Pairs never add up.
        if (tension == "#11" && (type == "maj7" || type == "" || type == "6" || type == "add9" || type == "9"))
            return ScoreTensionNamingBonus * 1;
        if (tension == "b5" && (type == "dim" || type == "m7b5" || type == "7" || type == "9"))
            return ScoreTensionNamingBonus * 1;
        if (tension == "b13" && (type == "m" || type == "m7" || type == "m9" || type == "m6"))
            return ScoreTensionNamingBonus * 1;
        if (tension == "#5" && (type == "" || type == "7" || type == "9"))
            return ScoreTensionNamingBonus * 1;
        if ((type == "m" || type == "m7" || type == "m9" || type == "m6") &&
            (tension == "9" || tension == "11" || tension == "13"))
            return ScoreTensionNamingBonus * 1;
        return 0;
    }

    private static int KeyFitBonus(int root, string type, KeySignature key)
    {
        var tonic = key.TonicSemitone;
        // Scale degrees are counted from TonicSemitone as a major scale, so rel 9 is vi and rel 11
        // is vii.
        var rel = ((root - tonic) + 12) % 12;

        // The check uses the "m" prefix but not "maj", so m6, m9 and m7b5 also count as minor.
        // Every type that is not minor, dim, m7b5 or aug counts as major, including 7, 6, 9, add9
        // and sus chords.
        bool isMinorQuality = type.StartsWith("m", StringComparison.Ordinal)
            && !type.StartsWith("maj", StringComparison.Ordinal);
        bool isHalfDimOrFullDim = type == "dim" || type == "m7b5";
        bool isAug = type == "aug";
        bool isMajorQuality = !isMinorQuality && !isHalfDimOrFullDim && !isAug;

        // Diatonic chords are major I, IV and V, minor ii, iii and vi, and diminished or
        // half-diminished vii.
        if (rel == 0 && isMajorQuality) return ScoreDiatonicBonus;
        if (rel == 2 && isMinorQuality) return ScoreDiatonicBonus;
        if (rel == 4 && isMinorQuality) return ScoreDiatonicBonus;
        if (rel == 5 && isMajorQuality) return ScoreDiatonicBonus;
        if (rel == 7 && isMajorQuality) return ScoreDiatonicBonus;
        if (rel == 9 && isMinorQuality) return ScoreDiatonicBonus;
        if (rel == 11 && isHalfDimOrFullDim) return ScoreDiatonicBonus;

        // Borrowed chords are major bII, bIII, bVI and bVII and minor iv. The minor iv check is
        // only reached because a major IV returns earlier.
        if (rel == 3 && isMajorQuality) return ScoreModalMixtureBonus;
        if (rel == 8 && isMajorQuality) return ScoreModalMixtureBonus;
        if (rel == 10 && isMajorQuality) return ScoreModalMixtureBonus;
        if (rel == 5 && isMinorQuality) return ScoreModalMixtureBonus;
        if (rel == 1 && isMajorQuality) return ScoreModalMixtureBonus;

        // Dominant-seventh roots a fifth above ii, iii, IV, V and vi are at rel 9, 11, 0, 2 and 4.
        // In key C, A7 (rel 9) gets +10, while C7 already returned the diatonic bonus.
        if (type == "7")
        {
            foreach (var target in new[] { 2, 4, 5, 7, 9 })
            {
                var dominantRoot = (target + 7) % 12;
                if (rel == dominantRoot) return ScoreSecondaryDominantBonus;
            }
        }

        return 0;
    }

    // ------------------------------------------------------------------
    // Previous chord parsing
    // ------------------------------------------------------------------

    private static void TryParsePreviousChord(string? text, out int prevRoot, out string prevType)
    {
        // Defaults mean "no previous chord". They stay set if the text is blank or has no
        // recognizable root.
        prevRoot = -1;
        prevType = "";
        if (string.IsNullOrWhiteSpace(text))
            return;

        text = text.Trim();
        // A slash bass is dropped, so "C/E" is read as "C".
        var slash = text.IndexOf('/');
        if (slash >= 0)
            text = text[..slash].Trim();

        // The longest ASCII root match wins, so "Db" beats "D".
        var root = ChordSymbolFormatter.FindRootPrefix(text);
        if (root is null) return;
        prevRoot = ChordSymbolFormatter.AsciiToSemitone(root);
        var rest = text[root.Length..];
        // A trailing parenthesized tension is removed, so "Cmaj7(#11)" leaves type "maj7". The
        // tension itself is not kept.
        if (rest.EndsWith(")", StringComparison.Ordinal))
        {
            var open = rest.LastIndexOf('(');
            if (open >= 0)
                rest = rest[..open];
        }

        static bool IsKnownType(string t)
        {
            foreach (var (k, _) in Types)
                if (t == k) return true;
            return false;
        }

        // An unrecognized type becomes "", which compares equal to the major triad in the
        // same-chord check.
        prevType = IsKnownType(rest) ? rest : "";
    }

    // ------------------------------------------------------------------
    // Type and tension tables
    // ------------------------------------------------------------------

    private static readonly (string Ascii, int[] Intervals)[] Types = new[]
    {
        ("",      new[] { 4, 7 }),
        ("m",     new[] { 3, 7 }),
        ("7",     new[] { 4, 7, 10 }),
        ("m7",    new[] { 3, 7, 10 }),
        ("maj7",  new[] { 4, 7, 11 }),
        ("6",     new[] { 4, 7, 9 }),
        ("m6",    new[] { 3, 7, 9 }),
        ("9",     new[] { 4, 7, 10, 2 }),
        ("m9",    new[] { 3, 7, 10, 2 }),
        ("add9",  new[] { 4, 7, 2 }),
        ("sus4",  new[] { 5, 7 }),
        ("sus2",  new[] { 2, 7 }),
        ("dim",   new[] { 3, 6 }),
        ("m7b5",  new[] { 3, 6, 10 }),
        ("aug",   new[] { 4, 8 }),
    };

    /// <summary>
    /// Each tension's interval above the root, with -1 for no tension. b5 and #11 share 6, and #5
    /// and b13 share 8, so one pitch set can produce both spellings, and TensionNamingBonus or the
    /// skip rules decide between them.
    /// </summary>
    private static readonly (string Ascii, int ExtraInterval)[] Tensions = new[]
    {
        ("",    -1),
        ("b5",   6),
        ("#5",   8),
        ("b9",   1),
        ("9",    2),
        ("#9",   3),
        ("11",   5),
        ("#11",  6),
        ("b13",  8),
        ("13",   9),
    };

    // ------------------------------------------------------------------
    // Omittable chord-tone intervals: the perfect fifth may be missing
    // from a voicing without blocking candidacy.
    // ------------------------------------------------------------------
    private static readonly HashSet<int> OmittableIntervals = new() { 7 };
}
