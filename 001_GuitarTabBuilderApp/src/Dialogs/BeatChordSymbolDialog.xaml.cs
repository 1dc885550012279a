/*
 * Edits a beat's chord symbol by combining root, type, tension and bass combos into an ASCII
 * string of the form root + type + "(tension)" + "/bass". The starting state comes from the top
 * estimated candidate when the existing text is blank and estimation produced candidates, and
 * otherwise from ParseExisting, which turns the text back into combo indices. Every later combo
 * change goes through OnComboChanged, which switches to Set and refreshes the preview and the
 * candidate highlights. ApplySuggestion sets _suppressSelectionChanged so that its several index
 * writes do not each re-enter that handler. After OK, the caller reads GetChordSymbol, which
 * returns null for None.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GuitarTabBuilder.App.Localization;
using GuitarTabBuilder.App.Rendering;
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.App.Dialogs;

public partial class BeatChordSymbolDialog : Window
{
    // ─── 定数：種別・テンション ───────────────────────────────────
    // 先頭の空文字は「Major」「テンション無し」を表す。
    private static readonly string[] Types =
    [
        "", "m", "7", "m7", "maj7", "6", "m6", "9", "m9", "add9", "sus4", "sus2", "dim", "m7b5", "aug",
    ];

    /// <summary>
    /// Index 0 means no tension; ParseExisting matches the text inside trailing parentheses against
    /// these entries exactly.
    /// </summary>
    private static readonly string[] Tensions =
    [
        "", "b5", "#5", "b9", "9", "#9", "11", "#11", "b13", "13",
    ];

    // 選択中のキーに合わせた表記のルート一覧（表示, ASCII）
    private readonly (string Display, string Ascii)[] _roots;
    /// <summary>
    /// Spells candidate root and bass semitones in this key when they are mapped onto combo
    /// entries.
    /// </summary>
    private readonly KeySignature _key;
    /// <summary>
    /// Null when no estimation context was given; each candidate's position here is the Tag of its
    /// button.
    /// </summary>
    private readonly IReadOnlyList<ChordCandidate>? _suggestions;
    private Button[] _suggestionButtons = System.Array.Empty<Button>();
    /// <summary>
    /// True only while ApplySuggestion is writing indices.
    /// </summary>
    private bool _suppressSelectionChanged;

    // ─── コンストラクタ ──────────────────────────────────────────

    /// <summary>
    /// existingText が空で推定候補があるときは先頭候補を Set 状態で開く。
    /// 候補がなければ initialRootAscii を初期ルートにして None 状態で開く
    /// </summary>
    public BeatChordSymbolDialog(string existingText, KeySignature key, string? initialRootAscii = null, ChordEstimationContext? estimationContext = null)
    {
        InitializeComponent();

        _key = key;
        _roots = ChordSymbolFormatter.GetRootsForKey(key);

        // コンボを生成（ルート / 種別 / テンション / ベース）
        foreach (var (display, _) in _roots)
        {
            RootCombo.Items.Add(display);
            BassCombo.Items.Add(display);
        }
        // Inserting the "none" entry at 0 shifts every bass item one past its _roots position, so
        // the bass index is always the roots index plus 1 in this class.
        BassCombo.Items.Insert(0, Strings.Get("Dialog.BeatChordSymbol.BassNone"));

        // Item i of TypeCombo stays aligned with Types[i], so SelectedIndex indexes Types
        // directly; the same holds for tensions below.
        foreach (var t in Types)
            TypeCombo.Items.Add(t.Length == 0 ? Strings.Get("Dialog.BeatChordSymbol.TypeMajor") : ChordSymbolFormatter.ToDisplay(t));

        foreach (var t in Tensions)
            TensionCombo.Items.Add(t.Length == 0 ? Strings.Get("Dialog.BeatChordSymbol.TensionNone") : ChordSymbolFormatter.ToDisplay(t));

        // 推定候補ボタンの参照を保持（上位3つまで）
        _suggestionButtons = new[] { SuggestBtn0, SuggestBtn1, SuggestBtn2 };

        // estimationContextが指定されている場合のみ候補を算出する。
        // 指定がなければ候補行は表示されず、既存テキストからの再構築だけが行われる。
        _suggestions = estimationContext is null
            ? null
            : ChordEstimator.Estimate(estimationContext);

        PopulateSuggestionButtons();

        // テキストが空で推定候補があるとき、候補トップを初期値に採用する。
        // それ以外は ParseExisting(existingText, initialRootAscii) に流れる。
        if (string.IsNullOrWhiteSpace(existingText) && _suggestions is { Count: > 0 })
        {
            ApplySuggestion(_suggestions[0]);
            SetRadio.IsChecked = true;
        }
        else
        {
            // These assignments run before the SelectionChanged handlers are attached below, so
            // they neither force Set nor refresh the preview.
            var (r, t, e, b) = ParseExisting(existingText, initialRootAscii);
            RootCombo.SelectedIndex = r;
            TypeCombo.SelectedIndex = t;
            TensionCombo.SelectedIndex = e;
            BassCombo.SelectedIndex = b;

            // 既存テキストが空なら None 状態、それ以外は Set 状態
            if (string.IsNullOrWhiteSpace(existingText))
                NoneRadio.IsChecked = true;
            else
                SetRadio.IsChecked = true;
        }

        // コンボ変更で Set 状態に切替 + プレビュー更新 + ハイライト更新
        RootCombo.SelectionChanged += (_, _) => OnComboChanged();
        TypeCombo.SelectionChanged += (_, _) => OnComboChanged();
        TensionCombo.SelectionChanged += (_, _) => OnComboChanged();
        BassCombo.SelectionChanged += (_, _) => OnComboChanged();
        NoneRadio.Checked += (_, _) => UpdatePreview();
        SetRadio.Checked += (_, _) => UpdatePreview();

        // The radios and combos were set before any handler existed, so these explicit calls
        // produce the first preview and highlight.
        UpdatePreview();
        UpdateSuggestionHighlights();
    }

    // ─── 推定候補ボタン ─────────────────────────────────────────

    /// <summary>候補ボタンの Content を候補コードネーム文字列で埋める。未使用ボタンは非表示にする</summary>
    private void PopulateSuggestionButtons()
    {
        if (_suggestions is null || _suggestions.Count == 0)
        {
            SuggestionsRow.Visibility = Visibility.Collapsed;
            return;
        }

        SuggestionsRow.Visibility = Visibility.Visible;
        for (var i = 0; i < _suggestionButtons.Length; i++)
        {
            if (i < _suggestions.Count)
            {
                _suggestionButtons[i].Content = ChordSymbolFormatter.ToDisplay(_suggestions[i].BuildSymbol(_key));
                // The Tag lets OnSuggestionClick find the candidate; with only three buttons,
                // candidates past the third are never shown.
                _suggestionButtons[i].Tag = i;
                _suggestionButtons[i].Visibility = Visibility.Visible;
            }
            else
            {
                _suggestionButtons[i].Visibility = Visibility.Collapsed;
            }
        }
    }

    /// <summary>コンボ操作時は Set 状態に切替えてプレビューとハイライトを更新。
    /// ApplySuggestion 中の SelectedIndex 複数代入はこのハンドラを再入させない</summary>
    private void OnComboChanged()
    {
        if (_suppressSelectionChanged)
            return;
        SetRadio.IsChecked = true;
        UpdatePreview();
        UpdateSuggestionHighlights();
    }

    /// <summary>候補ボタンクリック時：クリックした候補をコンボ/ベースへ反映し Set 状態にする</summary>
    private void OnSuggestionClick(object sender, RoutedEventArgs e)
    {
        if (_suggestions is null || sender is not Button btn || btn.Tag is not int idx)
            return;
        // Rejects a Tag that no longer indexes a candidate.
        if (idx < 0 || idx >= _suggestions.Count)
            return;
        ApplySuggestion(_suggestions[idx]);
        SetRadio.IsChecked = true;
        UpdatePreview();
        UpdateSuggestionHighlights();
    }

    /// <summary>候補を各コンボ/ベースのインデックスにマッピングして反映する。
    /// 代入中は _suppressSelectionChanged を立てて OnComboChanged を抑止する</summary>
    private void ApplySuggestion(ChordCandidate c)
    {
        _suppressSelectionChanged = true;
        try
        {
            var rootAscii = ChordSymbolFormatter.MidiToRootAscii(c.RootSemitone, _key);
            RootCombo.SelectedIndex = MapAsciiToRootsIndex(rootAscii);

            var typeIdx = System.Array.IndexOf(Types, c.TypeAscii);
            // A candidate type or tension that is not in the lists falls back to index 0, meaning
            // Major or no tension.
            TypeCombo.SelectedIndex = typeIdx >= 0 ? typeIdx : 0;

            var tensionIdx = System.Array.IndexOf(Tensions, c.TensionAscii);
            TensionCombo.SelectedIndex = tensionIdx >= 0 ? tensionIdx : 0;

            // A missing bass or one equal to the root selects "none"; a bass that maps to no root
            // entry also falls back to "none".
            if (c.BassSemitone is { } bass && bass != c.RootSemitone)
            {
                var bassAscii = ChordSymbolFormatter.MidiToRootAscii(bass, _key);
                var rootsIdx = MapAsciiToRootsIndex(bassAscii);
                BassCombo.SelectedIndex = rootsIdx >= 0 ? rootsIdx + 1 : 0;
            }
            else
            {
                BassCombo.SelectedIndex = 0;
            }
        }
        finally
        {
            // Cleared in finally so that an exception during assignment cannot leave combo changes
            // ignored.
            _suppressSelectionChanged = false;
        }
    }

    /// <summary>
    /// 現在のコンボ状態から「候補」とみなす4要素キー (Root半音, Type, Tension, Bass半音) を作成する。
    /// 候補と完全一致する候補ボタンをハイライトする
    /// </summary>
    private void UpdateSuggestionHighlights()
    {
        if (_suggestions is null)
            return;

        var current = BuildCurrentCandidateKey();
        // Bounded by both counts, because the candidate list can be longer than the button array.
        for (var i = 0; i < _suggestions.Count && i < _suggestionButtons.Length; i++)
        {
            var s = _suggestions[i];
            bool match = current is { } key
                && key.Root == s.RootSemitone
                && key.Type == s.TypeAscii
                && key.Tension == s.TensionAscii
                && (key.Bass ?? key.Root) == (s.BassSemitone ?? s.RootSemitone);

            _suggestionButtons[i].Background = match
                ? new SolidColorBrush(RenderConstants.ChordSuggestionHighlightColor)
                : null;
            _suggestionButtons[i].Foreground = match ? Brushes.White : null;
        }
    }

    /// <summary>
    /// Returns null in the None state, so no button is highlighted; Math.Max turns an unselected
    /// combo's -1 into index 0.
    /// </summary>
    private (int Root, string Type, string Tension, int? Bass)? BuildCurrentCandidateKey()
    {
        if (NoneRadio.IsChecked == true)
            return null;

        var rootIdx = Math.Max(0, RootCombo.SelectedIndex);
        var typeIdx = Math.Max(0, TypeCombo.SelectedIndex);
        var tensionIdx = Math.Max(0, TensionCombo.SelectedIndex);
        var bassIdx = BassCombo.SelectedIndex;

        var root = ChordSymbolFormatter.AsciiToSemitone(_roots[rootIdx].Ascii);
        // Bass index 0 is the "none" entry, so it becomes null instead of a semitone.
        int? bass = bassIdx <= 0 ? null : ChordSymbolFormatter.AsciiToSemitone(_roots[bassIdx - 1].Ascii);
        return (root, Types[typeIdx], Tensions[tensionIdx], bass);
    }

    // ─── 既存テキストのパース ──────────────────────────────────
    // ルート部分の判定は ChordSymbolFormatter.FindRootPrefix() に共通化されている

    private (int Root, int Type, int Tension, int Bass) ParseExisting(string text, string? initialRootAscii)
    {
        // 空テキスト → 初期ルート指定があればそれをルートに（Major 固定）
        if (string.IsNullOrWhiteSpace(text))
        {
            // A missing initial root, or one that cannot be mapped, falls back to the first root;
            // type, tension and bass all start at 0.
            var initIdx = initialRootAscii != null ? MapAsciiToRootsIndex(initialRootAscii) : -1;
            return (initIdx >= 0 ? initIdx : 0, 0, 0, 0);
        }

        text = text.Trim();
        var bassIdx = 0;
        // Splits at the first slash and resolves the bass before the root, so the remaining text
        // holds only the root, type and tension.
        var slashIndex = text.IndexOf('/');
        if (slashIndex >= 0)
        {
            var bassText = ChordSymbolFormatter.FindRootPrefix(text[(slashIndex + 1)..].Trim());
            if (bassText != null)
            {
                var bIdx = MapAsciiToRootsIndex(bassText);
                if (bIdx >= 0)
                    bassIdx = bIdx + 1;
            }
            text = text[..slashIndex].Trim();
        }

        var rootText = ChordSymbolFormatter.FindRootPrefix(text);
        // Without a recognizable root, root, type and tension all reset to defaults, while a
        // parsed bass is kept.
        if (rootText is null)
            return (0, 0, 0, bassIdx);

        var rootIdx = MapAsciiToRootsIndex(rootText);
        if (rootIdx < 0)
            rootIdx = 0;

        var remaining = text[rootText.Length..];
        var tensionIdx = 0;
        if (remaining.EndsWith(')'))
        {
            var lastOpen = remaining.LastIndexOf('(');
            if (lastOpen >= 0)
            {
                // Takes the characters between the last "(" and the final ")"; if FindRootPrefix
                // gives "A" for "Am7(9)", the tension "9" is index 4 and the remaining "m7" is
                // Types index 3.
                var tension = remaining.Substring(lastOpen + 1, remaining.Length - lastOpen - 2);
                var tensionMatch = System.Array.IndexOf(Tensions, tension);
                if (tensionMatch >= 0)
                {
                    tensionIdx = tensionMatch;
                    // The parentheses are dropped only for a known tension; otherwise they stay in
                    // remaining, fail the Types lookup and give Major.
                    remaining = remaining[..lastOpen];
                }
            }
        }

        // Unknown type text silently becomes Major instead of being rejected.
        var typeIdx = System.Array.IndexOf(Types, remaining);
        if (typeIdx < 0)
            typeIdx = 0;

        return (rootIdx, typeIdx, tensionIdx, bassIdx);
    }

    /// <summary>
    /// ルートの ASCII 表記から _roots のインデックスを引く。
    /// 一致する表記がなければ同じ半音の項目にフォールバックする
    /// </summary>
    private int MapAsciiToRootsIndex(string ascii)
    {
        // The exact spelling is tried first; otherwise the first entry with the same
        // AsciiToSemitone value is used. The result is -1 when that value is negative or no entry
        // shares it.
        for (var i = 0; i < _roots.Length; i++)
        {
            if (_roots[i].Ascii == ascii) return i;
        }

        var semitone = ChordSymbolFormatter.AsciiToSemitone(ascii);
        if (semitone < 0) return -1;
        for (var i = 0; i < _roots.Length; i++)
        {
            if (ChordSymbolFormatter.AsciiToSemitone(_roots[i].Ascii) == semitone) return i;
        }
        return -1;
    }

    // ─── UI イベント ────────────────────────────────────────────

    private void UpdatePreview()
    {
        if (NoneRadio.IsChecked == true)
        {
            PreviewText.Text = "";
            return;
        }

        PreviewText.Text = ChordSymbolFormatter.ToDisplay(Build());
    }

    private string Build()
    {
        var rootIdx = Math.Max(0, RootCombo.SelectedIndex);
        var typeIdx = Math.Max(0, TypeCombo.SelectedIndex);
        var tensionIdx = Math.Max(0, TensionCombo.SelectedIndex);

        var root = _roots[rootIdx].Ascii;
        var type = Types[typeIdx];
        var tension = Tensions[tensionIdx];

        // A root R with type "m7", tension "9" and bass entry B yields R + "m7(9)/" + B; empty
        // type and tension add nothing.
        var result = root + type;
        if (tension.Length > 0)
            result += "(" + tension + ")";

        // ベースは先頭の「なし」を差し引いた index で参照
        var bassIdx = BassCombo.SelectedIndex;
        if (bassIdx > 0)
            result += "/" + _roots[bassIdx - 1].Ascii;

        return result;
    }

    /// <summary>
    /// None なら null、それ以外は組み立てたコード文字列を返す
    /// </summary>
    public string? GetChordSymbol()
    {
        if (NoneRadio.IsChecked == true) return null;

        var text = Build();
        return string.IsNullOrEmpty(text) ? null : text;
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes a dialog opened with ShowDialog and makes that call return
        // true.
        DialogResult = true;
    }
}
