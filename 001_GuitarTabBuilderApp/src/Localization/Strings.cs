/*
 * Supplies every UI string in English or Japanese from one in-memory table and tracks which
 * language is active. The starting language comes from the OS UI culture when the static fields
 * are initialized, and after that only SetLanguage changes it. When the language actually changes,
 * SetLanguage raises LanguageChanged so subscribers can redraw. Get looks up a key in the shared
 * Map and picks the English or Japanese half of its pair based on Current. Unknown keys return a
 * bracketed marker instead of failing, and placeholder formatting is left to the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GuitarTabBuilder.App.Localization;

/// <summary>
/// アプリケーション全体で使用する UI 文字列のリソース。
///
/// 簡易設計: 二言語 (英語/日本語) を単一の辞書で管理する。
///
/// <para>使い方:</para>
/// <code>
/// System.Windows.MessageBox.Show(Strings.Get("Foo"));
/// Strings.SetLanguage(AppLanguage.Japanese); // 動的切替
/// Strings.LanguageChanged += () => UpdateUI();
/// </code>
///
/// キー命名規則: <c>Component.Section.Element</c> (例: <c>Menu.File.Open</c>)。
/// </summary>
public static class Strings
{
    /// <summary>現在の UI 言語。</summary>
    public static AppLanguage Current { get; private set; } = DetectInitial();

    /// <summary>言語切替時に発火する。購読側で UI を再描画する責任を持つ。</summary>
    public static event Action? LanguageChanged;

    /// <summary>
    /// Switches the active UI language and notifies subscribers. The language chosen at startup
    /// never raises LanguageChanged, so UI built at startup must read Get directly rather than wait
    /// for the event. Handlers run synchronously on the calling thread, in subscription order. As
    /// with any multicast delegate, an exception from one handler propagates out of SetLanguage and
    /// the remaining handlers are not called.
    /// </summary>
    public static void SetLanguage(AppLanguage lang)
    {
        // Passing the language that is already active is a no-op and raises no event. For example,
        // calling SetLanguage(English) twice in a row redraws only once, so menu handlers can call
        // this freely without forcing needless UI refreshes.
        if (Current == lang) return;
        // Current is updated before the event fires. Any handler that calls Get while reacting to
        // LanguageChanged therefore already receives text in the new language. Reversing these two
        // lines would make every redraw show the old language until the next switch.
        Current = lang;
        // The null-conditional invoke covers the case where nothing has subscribed yet, such as a
        // language switch before any window exists. In that case SetLanguage only updates Current.
        LanguageChanged?.Invoke();
    }

    /// <summary>OS の既定 UI 言語から初期値を決める。日本語なら日本語、それ以外は英語。</summary>
    private static AppLanguage DetectInitial()
    {
        // This value is read once, when the class's static fields are initialized. A later change
        // to CurrentUICulture does not move Current; only SetLanguage does. This method must not
        // call Get. Static field initializers run in textual order, so Current is computed before
        // Map is assigned, and a lookup here would hit a null Map.
        var iso = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // Matching is case-insensitive on the two-letter code. A culture of ja-JP yields "ja" and
        // selects Japanese. en-US ("en"), de-DE ("de") and the invariant culture ("iv") all fall
        // through to English, which is the fallback for every non-Japanese culture.
        return iso.Equals("ja", StringComparison.OrdinalIgnoreCase)
            ? AppLanguage.Japanese
            : AppLanguage.English;
    }

    /// <summary>現在の言語で文字列を返す。未登録のキーは <c>[key]</c> 形式で返す (開発時の発見しやすさのため)。</summary>
    public static string Get(string key)
    {
        // The lookup uses the dictionary's default string comparer, so keys are case-sensitive and
        // must match exactly: "Menu.File.Open" is found, but "menu.file.open" is not. A missing
        // key returns the key in brackets; for example, Get("Menu.Foo") returns "[Menu.Foo]", so
        // the gap shows on screen instead of throwing. A null key throws ArgumentNullException
        // from Dictionary.TryGetValue before the fallback is reached.
        if (!Map.TryGetValue(key, out var pair))
            return $"[{key}]";
        // Only AppLanguage.Japanese selects the Ja text, and every other Current value returns En.
        // For example, Get("App.Untitled") gives "無題" under Japanese and "Untitled" otherwise. The
        // text is returned unformatted. Entries containing {0} or {1}, such as
        // "Dialog.Shortcuts.DuplicateError", must be passed to string.Format by the caller with
        // the same arguments for either language.
        return Current == AppLanguage.Japanese ? pair.Ja : pair.En;
    }

    /// <summary>
    /// Each key maps to an (En, Ja) pair read only through Get. Because the initializer uses
    /// indexer assignments, a duplicate key does not throw: the later entry silently replaces the
    /// earlier one. When one caller formats both languages with the same arguments, both halves of
    /// a pair must use the same placeholder indices. "Dialog.HarmonicTouch.Item.Tap", for instance,
    /// uses {0}, {1} and {2} in both. Several error prefixes end in ": " so a detail message can be
    /// appended directly. In menu headers, "_" marks the access-key letter. English places it
    /// inside the word, while Japanese appends it as "(_F)" or similar after the text.
    /// </summary>
    private static readonly Dictionary<string, (string En, string Ja)> Map = new()
    {
        // アプリ
        ["App.Name"]     = ("Guitar Tab Builder", "Guitar Tab Builder"),
        ["App.Untitled"] = ("Untitled", "無題"),
        ["App.Modified"] = ("modified", "変更あり"),

        // ----- メニュー バー -----
        ["Menu.File"]                  = ("_File",     "ファイル(_F)"),
        ["Menu.File.New"]              = ("_New...",   "新規作成(_N)..."),
        ["Menu.File.Open"]             = ("_Open...",  "開く(_O)..."),
        ["Menu.File.MusicXmlImport"]   = ("Import _MusicXML (*.xml) file...", "_MusicXML (*.xml) ファイルをインポート..."),
        ["Menu.File.GpImport"]         = ("Import _Guitar Pro (*.gp) file...", "_Guitar Pro (*.gp) ファイルをインポート..."),
        ["Menu.File.Save"]             = ("_Save",     "保存(_S)"),
        ["Menu.File.SaveAs"]           = ("Save _As...", "名前を付けて保存(_A)..."),
        ["Menu.File.Close"]            = ("_Close",    "閉じる(_C)"),
        ["Menu.File.PdfExport"]        = ("Export to _PDF...", "PDF として保存(_P)..."),
        ["Menu.File.KeyboardShortcuts"] = ("_Keyboard Shortcuts...", "ショートカットキー設定(_K)..."),
        ["Menu.File.FileAssociation"]   = ("File _Association (.gtb)...", ".gtb ファイルの関連付け(_A)..."),
        ["Menu.File.Exit"]             = ("E_xit",     "終了(_X)"),

        // ----- Keyboard Shortcuts ダイアログ -----
        ["Dialog.Shortcuts.Title"]              = ("Keyboard Shortcuts", "ショートカットキー設定"),
        ["Dialog.Shortcuts.Column.Command"]     = ("Command", "コマンド"),
        ["Dialog.Shortcuts.Column.Shortcut"]    = ("Shortcut", "ショートカット"),
        ["Dialog.Shortcuts.AwaitingKey"]        = ("Press a key...", "キーを押してください..."),
        ["Dialog.Shortcuts.Unassigned"]         = ("(none)", "(未割当)"),
        ["Dialog.Shortcuts.Clear"]              = ("Clear", "クリア"),
        ["Dialog.Shortcuts.ResetDefaults"]      = ("Reset to defaults", "既定に戻す"),
        ["Dialog.Shortcuts.Ok"]                 = ("OK", "OK"),
        ["Dialog.Shortcuts.Cancel"]             = ("Cancel", "キャンセル"),
        ["Dialog.Shortcuts.DuplicateError"]     = ("'{0}' is already assigned to '{1}'.", "'{0}' は既に '{1}' に割り当てられています。"),
        ["Dialog.Shortcuts.ResetConfirm.Title"] = ("Reset shortcuts", "ショートカットをリセット"),
        ["Dialog.Shortcuts.ResetConfirm.Message"] = ("Reset all shortcuts to defaults? Custom assignments will be lost.", "すべてのショートカットを既定に戻しますか? カスタム割当は失われます。"),

        // ----- ショートカット向けコマンド名 -----
        ["Cmd.Voice.CycleNext"]            = ("Cycle voice (next)", "声部を次に切替"),
        ["Cmd.Voice.CyclePrev"]            = ("Cycle voice (prev)", "声部を前に切替"),
        ["Cmd.LeftFinger.1"]               = ("Left finger 1", "左手指 1"),
        ["Cmd.LeftFinger.2"]               = ("Left finger 2", "左手指 2"),
        ["Cmd.LeftFinger.3"]               = ("Left finger 3", "左手指 3"),
        ["Cmd.LeftFinger.4"]               = ("Left finger 4", "左手指 4"),
        ["Cmd.LeftFinger.5"]               = ("Left finger 5 (thumb)", "左手指 5 (親指)"),
        ["Cmd.LeftFinger.Clear"]           = ("Left finger: clear", "左手指: クリア"),
        ["Cmd.LeftFinger.ClearAll"]        = ("Left finger: clear all", "左手指: 譜面全体から一括削除"),
        ["Cmd.RightFinger.Thumb"]          = ("Right finger p (thumb)", "右手指 p (親指)"),
        ["Cmd.RightFinger.Index"]          = ("Right finger i (index)", "右手指 i (人差)"),
        ["Cmd.RightFinger.Middle"]         = ("Right finger m (middle)", "右手指 m (中指)"),
        ["Cmd.RightFinger.Annular"]        = ("Right finger a (annular)", "右手指 a (薬指)"),
        ["Cmd.RightFinger.Clear"]          = ("Right finger: clear", "右手指: クリア"),
        ["Cmd.RightFinger.ClearAll"]       = ("Right finger: clear all", "右手指: 譜面全体から一括削除"),
        ["Cmd.Cursor.Up"]                  = ("Cursor up (prev string)", "カーソル上 (前の弦)"),
        ["Cmd.Cursor.Down"]                = ("Cursor down (next string)", "カーソル下 (次の弦)"),
        ["Cmd.Cursor.Left"]                = ("Cursor left (prev beat)", "カーソル左 (前の拍)"),
        ["Cmd.Cursor.Right"]               = ("Cursor right (next beat)", "カーソル右 (次の拍)"),
        ["Cmd.Cursor.Backspace"]           = ("Backspace", "Backspace"),
        ["Cmd.Cursor.Delete"]              = ("Delete", "Delete"),
        ["Cmd.View.ScrollUp"]              = ("Scroll up", "上にスクロール"),
        ["Cmd.View.ScrollDown"]            = ("Scroll down", "下にスクロール"),
        ["Cmd.View.ScrollHome"]            = ("Scroll to top", "先頭へスクロール (1 ページ目の最上部)"),
        ["Cmd.View.ScrollEnd"]             = ("Scroll to bottom", "末尾へスクロール (最終ページの最下部)"),
        ["Cmd.Cursor"]                     = ("Cursor", "カーソル"),

        // ----- 編集 / 挿入 / 音符 / 効果 -----
        ["Menu.Edit"]                  = ("_Edit",     "編集(_E)"),
        ["Menu.Insert"]                = ("_Insert",   "挿入(_I)"),
        ["Menu.Note"]                  = ("_Note",     "音符(_N)"),
        ["Menu.Effect"]                = ("E_ffect",   "効果(_F)"),

        ["Menu.Edit.Undo"]             = ("_Undo",     "元に戻す(_U)"),
        ["Menu.Edit.Redo"]             = ("_Redo",     "やり直し(_R)"),
        ["Menu.Edit.Cut"]              = ("Cu_t",      "切り取り(_T)"),
        ["Menu.Edit.Copy"]             = ("_Copy",     "コピー(_C)"),
        ["Menu.Edit.Paste"]            = ("_Paste",    "貼り付け(_P)"),
        ["Menu.Edit.PasteInsert"]      = ("Paste-_Insert", "挿入(_N)"),

        ["Menu.Insert.BlankBeat"]       = ("_Insert blank beat", "空白拍を挿入(_I)"),

        ["Menu.File.ScoreProperties"]    = ("Score _Properties...", "スコアのプロパティ(_P)..."),
        ["Dialog.ScoreProperties.Title"] = ("Score Properties",     "スコアのプロパティ"),

        ["Menu.File.Settings"]              = ("_Style Settings...",        "スタイル設定(_T)..."),
        ["Menu.File.StylesheetExport"]      = ("Export Stylesheet...",      "スタイル書き出し..."),
        ["Menu.File.StylesheetImport"]      = ("Import Stylesheet...",      "スタイル読み込み..."),
        ["Dialog.Stylesheet.Export.Title"]  = ("Export Stylesheet",         "スタイル書き出し"),
        ["Dialog.Stylesheet.Import.Title"]  = ("Import Stylesheet",         "スタイル読み込み"),
        ["Dialog.Stylesheet.LoadFailed"]    = ("Failed to load stylesheet: ", "スタイルファイルを読み込めませんでした: "),
        ["Dialog.Stylesheet.SaveFailed"]    = ("Failed to save stylesheet: ","スタイルファイルを保存できませんでした: "),
        ["Dialog.Settings.SaveAsUserDefault"]   = ("Save as user default",      "ユーザー既定で保存"),
        ["Dialog.Settings.ResetToUserDefault"]  = ("Reset to user default",     "ユーザー既定に戻す"),
        ["Dialog.Settings.ResetToBuiltIn"]      = ("Initialize",                "初期化する"),
        ["Dialog.Settings.UserDefaultSaved"]    = ("User default stylesheet saved.", "ユーザー既定スタイルを保存しました。"),
        ["Dialog.Settings.Title"]           = ("Style Settings",            "スタイル設定"),
        ["Dialog.Settings.Tab.Page"]        = ("Page",        "ページ"),
        ["Dialog.Settings.Tab.Staff"]       = ("Staff / Layout", "譜表・レイアウト"),
        ["Dialog.Settings.Tab.General"]     = ("Layout / Staff / Page",     "レイアウト・譜表・ページ"),
        ["Dialog.Settings.Tab.FontSizes"]   = ("Font",     "フォント"),

        // フォント設定ダイアログ
        ["Dialog.Settings.FontSize.ResetAll"] = ("Reset all to defaults", "すべて初期値に戻す"),
        ["Dialog.Settings.Font.Bold"]    = ("Bold",    "太字"),
        ["Dialog.Settings.Font.Italic"]  = ("Italic",  "斜体"),

        // グループ見出し
        ["Dialog.Settings.FontSize.Group.Header"]      = ("Header",                "ヘッダ部"),
        ["Dialog.Settings.FontSize.Group.AboveStaff"]  = ("Above staff",           "五線譜の上"),
        ["Dialog.Settings.FontSize.Group.Tab"]         = ("Tab",                   "タブ譜系"),
        ["Dialog.Settings.FontSize.Group.Below"]       = ("Below",                 "譜面下"),
        ["Dialog.Settings.FontSize.Group.PageFurniture"] = ("Page furniture",      "ページ装飾"),

        // Header
        ["Dialog.Settings.FontSize.Title"]        = ("Title",        "タイトル"),
        ["Dialog.Settings.FontSize.Composer"]     = ("Credits",      "クレジット"),

        // Above staff
        ["Dialog.Settings.FontSize.TempoNote"]    = ("Tempo ♩",      "テンポ ♩"),
        ["Dialog.Settings.FontSize.TempoText"]    = ("Tempo = N",    "テンポ = N"),
        ["Dialog.Settings.FontSize.Tuning"]       = ("Tuning",       "チューニング"),
        ["Dialog.Settings.FontSize.Capo"]         = ("Capo",         "カポ"),
        ["Dialog.Settings.FontSize.Key"]          = ("Key",          "キー"),
        ["Dialog.Settings.FontSize.SwingFeelNote"] = ("Swing feel ♪", "Swing feel ♪"),
        ["Dialog.Settings.FontSize.SwingFeelText"] = ("Swing feel ( = )", "Swing feel ( = )"),
        ["Dialog.Settings.FontSize.RehearsalMark"] = ("Rehearsal mark", "リハーサルマーク"),
        ["Dialog.Settings.FontSize.SectionName"]   = ("Section name", "セクション名"),
        ["Dialog.Settings.FontSize.TempoChangeNote"] = ("Tempo change ♩",   "途中テンポ ♩"),
        ["Dialog.Settings.FontSize.TempoChangeText"] = ("Tempo change = N", "途中テンポ = N"),
        ["Dialog.Settings.FontSize.SwingFeelChangeNote"] = ("Swing feel change ♪", "途中 Swing feel ♪"),
        ["Dialog.Settings.FontSize.SwingFeelChangeText"] = ("Swing feel change ( = )", "途中 Swing feel ( = )"),

        // Tab
        ["Dialog.Settings.FontSize.Segno"]         = ("Segno",          "セーニョ"),
        ["Dialog.Settings.FontSize.Coda"]          = ("Coda",           "コーダ"),
        ["Dialog.Settings.FontSize.JumpDirective"] = ("Jump directive", "ジャンプ指示"),
        ["Dialog.Settings.FontSize.Volta"]         = ("Volta number",   "カッコ番号"),
        ["Dialog.Settings.FontSize.ChordName"]     = ("Chord name", "コードネーム"),
        ["Dialog.Settings.FontSize.Cejilla"]      = ("Barré (cejilla)", "セーハ"),
        ["Dialog.Settings.FontSize.LetRing"]      = ("Let ring",     "Let ring"),
        ["Dialog.Settings.FontSize.TapLabel"]     = ("Tap label",    "タッピング"),
        ["Dialog.Settings.FontSize.PalmMute"]     = ("Palm mute",    "パームミュート"),
        ["Dialog.Settings.FontSize.HarmonicLabel"] = ("Harmonic label (A.H./T.H.)", "ハーモニクスラベル (A.H./T.H.)"),
        ["Dialog.Settings.FontSize.Golpe"]        = ("Golpe (✱)",    "ゴルペ (✱)"),
        ["Dialog.Settings.FontSize.BendLabel"]    = ("Bend label (½ / full)", "ベンドラベル (½ / full)"),
        ["Dialog.Settings.FontSize.LeftFinger"]   = ("Left-hand finger (1-4/T)", "左手指番号 (1-4/T)"),
        ["Dialog.Settings.FontSize.RightFinger"]  = ("Right-hand finger (pima)", "右手指 (pima)"),
        ["Dialog.Settings.FontSize.LegatoLabel"]  = ("Legato label (H/P/S)", "レガートラベル (H/P/S)"),
        ["Dialog.Settings.FontSize.TrillAuxFret"] = ("Trill aux fret ((N))",    "トリル補助フレット ((N))"),
        ["Dialog.Settings.FontSize.GraceFretScale"] = ("Grace note (fret scale)", "装飾音符 (フレット番号倍率)"),

        // Below
        ["Dialog.Settings.FontSize.Lyric"]        = ("Lyric",        "歌詞"),
        ["Dialog.Settings.FontSize.Dynamics"]     = ("Dynamics",     "強弱記号"),
        ["Dialog.Settings.FontSize.Fermata"]      = ("Fermata",      "フェルマータ"),

        // Page furniture
        ["Dialog.Settings.FontSize.RunningHeader"] = ("Header (2nd page onward)", "2 ページ目以降のヘッダ"),
        ["Dialog.Settings.FontSize.FirstPageFooter"] = ("Footer (1st page)",      "1 ページ目のフッタ"),
        ["Dialog.Settings.FontSize.PageNumber"]   = ("Page number",  "ページ番号"),

        // Page タブ
        ["Dialog.Settings.Page.MarginTop"]      = ("Top margin (mm):",    "上マージン (mm):"),
        ["Dialog.Settings.Page.MarginBottom"]   = ("Bottom margin (mm):", "下マージン (mm):"),
        ["Dialog.Settings.Page.MarginLeft"]     = ("Left margin (mm):",   "左マージン (mm):"),
        ["Dialog.Settings.Page.MarginRight"]    = ("Right margin (mm):",  "右マージン (mm):"),
        // Staff タブ
        ["Dialog.Settings.Staff.SpaceMm"]       = ("Staff space (mm):",   "譜表サイズ (1 線間隔 mm):"),
        ["Dialog.Settings.Staff.TabRatio"]      = ("Tab/staff ratio:",        "タブ譜/五線譜 比率:"),
        ["Dialog.Settings.Staff.StaffToTabGap"] = ("Staff-to-tab gap (in spaces):", "譜表⇔タブ譜間隔 (staff space):"),
        // Layout タブのセクション見出し
        ["Dialog.Settings.Section.Layout"] = ("Layout", "レイアウト"),
        ["Dialog.Settings.Section.Staff"]  = ("Staff",  "譜表"),
        ["Dialog.Settings.Section.Page"]   = ("Page",   "ページ"),
        ["Dialog.Settings.Layout.MeasuresPerSystem.AsMax"] = ("Measures per system — max:", "1 段あたり小節数 (上限):"),
        ["Dialog.Settings.Layout.SystemsPerPage"]          = ("Systems per page (max):",  "1 ページあたり段数 (上限):"),
        ["Dialog.Settings.Layout.VerticalJustify"]         = ("Stretch systems to fill page", "段をページ高に均等配置 (下端まで埋める)"),
        ["Dialog.Settings.Layout.VerticalJustify.Tooltip"] = ("If enabled, system gaps are stretched to fill the page vertically. The last page (with fewer systems) is always top-aligned to avoid awkward gaps.", "ON にすると、ページに収まった段の間隔を広げてページ下端まで均等配置します。最終ページ (段が少ない) は常に上詰めのままです。"),

        // 挿入 > 小節 / マーカー
        ["Menu.Insert.Measure"]               = ("_Measure",                  "小節(_M)"),
        ["Menu.Insert.Measure.InsertAfter"]   = ("Insert _After",             "後ろに追加(_A)"),
        ["Menu.Insert.Measure.InsertBefore"]  = ("Insert _Before",            "前に追加(_B)"),
        ["Menu.Insert.Measure.Delete"]        = ("_Delete",                   "削除(_D)"),
        ["Menu.Insert.Measure.TempoChange"]      = ("_Tempo change at this position...", "この位置でテンポ変更(_T)..."),
        ["Menu.Insert.Measure.TimeSigChange"]    = ("Time si_gnature change at this measure...", "この小節で拍子変更(_G)..."),
        ["Menu.Insert.Measure.KeySigChange"]     = ("_Key signature change at this measure...",  "この小節で調号変更(_K)..."),
        ["Menu.Insert.Measure.SwingFeelChange"]  = ("S_wing feel change at this measure",        "この小節で Swing Feel 切替(_W)"),
        ["Menu.Insert.Measure.GrowSystem"]       = ("E_xtend this system by one measure",          "この段を 1 小節 増やす(_X)"),
        ["Menu.Insert.Measure.ShrinkSystem"]     = ("S_hrink this system by one measure",          "この段を 1 小節 減らす(_H)"),
        ["Menu.Insert.Measure.ResetSystem"]      = ("Reset this system layout (_auto)",            "この段の小節数を自動に戻す(_R)"),
        ["Menu.Insert.Marker.Rehearsal"]      = ("_Rehearsal mark...",        "リハーサルマーク(_R)..."),
        ["Menu.Insert.Marker.Section"]        = ("Sec_tion name...",          "セクション名(_T)..."),
        ["Menu.Insert.Marker.RepeatStart"]    = ("Repeat _start (|:)",        "反復記号 開始 (|:)(_S)"),
        ["Menu.Insert.Marker.RepeatEnd"]      = ("Repeat _end (:|)",          "反復記号 終了 (:|)(_E)"),
        ["Menu.Insert.Marker.RepeatEnd.Off"]  = ("(none)",                    "(なし)"),
        ["Menu.Insert.Marker.RepeatEnd.x2"]   = ("×2",                        "×2"),
        ["Menu.Insert.Marker.RepeatEnd.x3"]   = ("×3",                        "×3"),
        ["Menu.Insert.Marker.RepeatEnd.x4"]   = ("×4",                        "×4"),
        ["Menu.Insert.Marker.RepeatEnd.x5"]   = ("×5",                        "×5"),
        ["Menu.Insert.Marker.Volta"]          = ("_Volta bracket",            "カッコ番号(_V)"),
        ["Menu.Insert.Marker.Jump"]           = ("_Jump directive",           "ジャンプ指示(_J)"),
        ["Menu.Insert.Marker.SectionMark"]    = ("Section _mark",             "セクション記号(_M)"),
        ["Menu.Insert.Marker.Volta.None"]     = ("(none)",                    "(削除)"),
        ["Menu.Insert.Marker.Jump.None"]      = ("(none)",                    "(削除)"),
        ["Menu.Insert.Marker.SectionMark.None"]      = ("(none)",             "(削除)"),
        ["Menu.Insert.Marker.SectionMark.Segno"]     = ("Segno",              "セーニョ"),
        ["Menu.Insert.Marker.SectionMark.Coda"]      = ("Coda",               "コーダ"),
        ["Menu.Insert.Marker.SectionMark.DoubleCoda"]= ("Double Coda",        "ダブルコーダ"),
        ["Menu.Insert.Marker.SectionMark.DoubleSegno"]= ("Double Segno",      "ダブルセーニョ"),
        ["Menu.Insert.Marker.Jump.DaCapo"]                      = ("D.C.",                            "D.C."),
        ["Menu.Insert.Marker.Jump.DaCapoAlFine"]                = ("D.C. al Fine",                    "D.C. al Fine"),
        ["Menu.Insert.Marker.Jump.DaCapoAlCoda"]                = ("D.C. al Coda",                    "D.C. al Coda"),
        ["Menu.Insert.Marker.Jump.DaCapoAlDoubleCoda"]          = ("D.C. al Double Coda",             "D.C. al Double Coda"),
        ["Menu.Insert.Marker.Jump.DalSegno"]                    = ("D.S.",                            "D.S."),
        ["Menu.Insert.Marker.Jump.DalSegnoAlFine"]              = ("D.S. al Fine",                    "D.S. al Fine"),
        ["Menu.Insert.Marker.Jump.DalSegnoAlCoda"]              = ("D.S. al Coda",                    "D.S. al Coda"),
        ["Menu.Insert.Marker.Jump.DalSegnoAlDoubleCoda"]        = ("D.S. al Double Coda",             "D.S. al Double Coda"),
        ["Menu.Insert.Marker.Jump.DalDoubleSegno"]              = ("D.S.S.",                          "D.S.S."),
        ["Menu.Insert.Marker.Jump.DalDoubleSegnoAlFine"]        = ("D.S.S. al Fine",                  "D.S.S. al Fine"),
        ["Menu.Insert.Marker.Jump.DalDoubleSegnoAlCoda"]        = ("D.S.S. al Coda",                  "D.S.S. al Coda"),
        ["Menu.Insert.Marker.Jump.DalDoubleSegnoAlDoubleCoda"]  = ("D.S.S. al Double Coda",           "D.S.S. al Double Coda"),
        ["Menu.Insert.Marker.Jump.Fine"]           = ("Fine",               "Fine"),
        ["Menu.Insert.Marker.ToCoda"]              = ("_To Coda",           "コーダへ移動(_T)"),
        ["Menu.Insert.Marker.ToCoda.None"]         = ("(none)",             "(削除)"),
        ["Menu.Insert.Marker.ToCoda.ToCoda"]       = ("to Coda",            "to Coda"),
        ["Menu.Insert.Marker.ToCoda.ToDoubleCoda"] = ("to Double Coda",     "to Double Coda"),
        ["Dialog.MarkerRehearsal.Title"]      = ("Rehearsal mark",            "リハーサルマーク"),
        ["Dialog.MarkerRehearsal.Label"]      = ("Rehearsal mark (e.g. A, B'):", "リハーサルマーク (例: A, B'):"),
        ["Dialog.MarkerSection.Title"]        = ("Section name",              "セクション名"),
        ["Dialog.MarkerSection.Label"]        = ("Section name (e.g. Intro, Verse):", "セクション名 (例: Intro, Verse):"),
        // 小節マーカー ダイアログ (セーハ)
        ["Dialog.MeasureMarker.CejillaType"]      = ("Barré (cejilla) type", "セーハ種類"),
        ["Dialog.MeasureMarker.CejillaFret"]      = ("Barré fret",           "セーハフレット"),
        ["Dialog.MeasureMarker.Cejilla.None"]     = ("(none)",      "(なし)"),
        ["Dialog.MeasureMarker.Cejilla.Full"]     = ("Full barré (C)",       "全セーハ (C)"),
        ["Dialog.MeasureMarker.Cejilla.Half"]     = ("Half barré (¢)",      "半セーハ (¢)"),
        ["Dialog.MeasureMarker.Cejilla.Middle"]   = ("Middle barré (MC)", "ミドルセーハ (MC)"),

        // 拍単位のセーハ / コードネーム ダイアログ
        ["Dialog.BeatCejilla.Title"]            = ("Barré (cejilla) at this beat", "この拍のセーハ"),
        ["Dialog.BeatCejilla.Help"]             = ("Without a range selection, the chosen barré is shown at this beat as a single point. Drag-select a range first to draw a dashed line spanning up to the last selected beat.", "範囲選択なしで設定すると、この拍だけにセーハが点表示されます。複数拍をドラッグで範囲選択してから設定すると、範囲末尾の拍まで破線で覆われます。"),
        ["Dialog.BeatChordSymbol.Title"]        = ("Chord symbol at this beat", "この拍のコードネーム"),
        ["Dialog.BeatChordSymbol.None"]         = ("No chord name",        "コードネームなし"),
        ["Dialog.BeatChordSymbol.Set"]          = ("Add chord name",       "コードネームを付ける"),
        ["Dialog.BeatChordSymbol.Root"]         = ("Root",                 "ルート"),
        ["Dialog.BeatChordSymbol.Type"]         = ("Type",                 "種類"),
        ["Dialog.BeatChordSymbol.Bass"]         = ("Bass",                 "ベース"),
        ["Dialog.BeatChordSymbol.BassNone"]     = ("(none)",              "(なし)"),
        ["Dialog.BeatChordSymbol.TypeMajor"]    = ("(major)",              "(メジャー)"),
        ["Dialog.BeatChordSymbol.Tension"]      = ("Tension",              "テンション"),
        ["Dialog.BeatChordSymbol.TensionNone"]  = ("(none)",              "(なし)"),
        ["Dialog.BeatChordSymbol.Suggestions"]  = ("Suggestions",          "推定候補"),
        ["Context.Cejilla"]                     = ("_Barré (cejilla)...",  "セーハ(_B)..."),
        ["Menu.Effect.Cejilla"]                 = ("_Barré (cejilla)...",  "セーハ(_C)..."),

        // File > ヘッダ表示
        ["Menu.File.HeaderShow"]         = ("Header _Display",          "ヘッダ表示(_D)"),
        ["Menu.File.HeaderShow.Title"]   = ("Show _Title",              "タイトル(_T)"),
        ["Menu.File.HeaderShow.Tempo"]   = ("Show T_empo",             "テンポ(_E)"),
        ["Menu.File.HeaderShow.Tuning"]  = ("Show T_uning",            "チューニング(_U)"),
        ["Menu.File.HeaderShow.Key"]     = ("Show _Staff Key",         "五線譜のキー(_K)"),
        ["Menu.File.HeaderShow.Capo"]    = ("Show C_apo",              "カポ(_A)"),

        // Insert トップレベル項目
        ["Menu.Insert.ToggleRest"]      = ("Toggle _Rest",              "休符(_R)"),

        // File (歌詞モード)
        ["Menu.File.LyricMode"]         = ("_Lyric Edit Mode",          "歌詞入力モード(_L)"),

        // Note 効果
        ["Menu.Effect.Tie"]             = ("_Tie",                      "タイ(_T)"),
        ["Menu.Effect.HammerPull"]      = ("_Hammer-on / Pull-off (auto)", "ハンマリング/プリング(_H)"),
        ["Menu.Effect.Slur"]            = ("S_lur",                     "スラー(_L)"),
        ["Menu.Effect.Accent"]          = ("_Accent",                   "アクセント(_A)"),
        ["Menu.Effect.Staccato"]        = ("_Staccato",                 "スタッカート(_S)"),
        ["Menu.Effect.NaturalHarmonic"]   = ("_Natural Harmonic",        "ナチュラルハーモニクス(_N)"),
        ["Menu.Effect.ArtificialHarmonic"] = ("_Artificial Harmonic…", "アーティフィシャルハーモニクス(_A)…"),
        ["Menu.Effect.TapHarmonic"]       = ("Ta_p Harmonic…",        "タッピングハーモニクス(_P)…"),

        // ハーモニクスの音程名
        ["Harmonic.Interval.Semitones12"] = ("octave",              "オクターブ上"),
        ["Harmonic.Interval.Semitones19"] = ("octave + 5th",        "オクターブ+5度上"),
        ["Harmonic.Interval.Semitones24"] = ("2 octaves",           "2オクターブ上"),
        ["Harmonic.Interval.Semitones28"] = ("2 octaves + maj 3rd", "2オクターブ+長3度上"),
        ["Harmonic.Interval.Semitones31"] = ("2 octaves + 5th",     "2オクターブ+5度上"),

        // ハーモニクスポップアップ — アーティフィシャル/タッピング別の見出し・説明・行ラベル
        ["Dialog.HarmonicTouch.Title.Artificial"] = ("Artificial Harmonic", "アーティフィシャルハーモニクス"),
        ["Dialog.HarmonicTouch.Title.Tap"]        = ("Tap Harmonic",        "タッピングハーモニクス"),
        ["Dialog.HarmonicTouch.Help.Artificial"]  = ("Select the touch position (frets above the fretted note).", "右手で触れる位置を選びます (押弦フレットから何フレット上か)。"),
        ["Dialog.HarmonicTouch.Help.Tap"]         = ("Select the tap position (frets above the fretted note).", "右手で叩く位置を選びます (押弦フレットから何フレット上か)。"),
        ["Dialog.HarmonicTouch.Item.Artificial"]  = ("+{0} frets ({1})",         "押弦点 +{0} フレット ({1})"),
        ["Dialog.HarmonicTouch.Item.Tap"]         = ("fret {0} (+{1}, {2})",     "{0} フレットを叩く (押弦点+{1}, {2})"),

        // 装飾音ポップアップ
        ["Dialog.GraceNote.Title"] = ("Grace Note", "装飾音符"),
        ["Dialog.GraceNote.Help"]  = ("A small ornamental note played just before the main note.", "主音の直前に短く添える小さな装飾音符です。"),
        ["Dialog.GraceNote.None"]  = ("No grace note", "装飾音なし"),
        ["Dialog.GraceNote.Set"]   = ("Add grace note", "装飾音を付ける"),
        ["Dialog.GraceNote.Fret"]  = ("Fret:", "フレット:"),
        ["Dialog.GraceNote.Timing"]        = ("Timing:", "位置:"),
        ["Dialog.GraceNote.Timing.Before"] = ("Before the beat", "拍の前 (before the beat)"),
        ["Dialog.GraceNote.Timing.On"]     = ("On the beat", "拍の上 (on the beat)"),
        ["Dialog.GraceNote.Transition"] = ("To main note:", "主音へ:"),
        ["Dialog.GraceNote.Transition.None"]      = ("Slur only", "スラーのみ"),
        ["Dialog.GraceNote.Transition.HammerPull"] = ("Hammer-on / Pull-off", "ハンマリング / プリング"),
        ["Dialog.GraceNote.Transition.Slide"]     = ("Slide", "スライド"),

        // トリルポップアップ
        ["Dialog.Trill.Title"] = ("Trill", "トリル"),
        ["Dialog.Trill.Help"]  = ("Rapidly alternates the main note with an auxiliary fret on the same string.", "主音と同じ弦の補助フレットを高速に交互に鳴らす奏法です。"),
        ["Dialog.Trill.None"]  = ("No trill", "トリルなし"),
        ["Dialog.Trill.Set"]   = ("Add trill", "トリルを付ける"),
        ["Dialog.Trill.Fret"]  = ("Auxiliary fret:", "補助フレット:"),
        ["Dialog.Trill.InvalidFret"] = ("Enter a fret number between 0 and 24.", "0〜24 のフレット番号を入力してください。"),

        // 効果メニューのサブメニュー
        ["Menu.Effect.Vibrato"]         = ("_Vibrato",                  "ビブラート(_V)"),
        ["Menu.Effect.Slide"]           = ("Sli_de",                    "スライド(_D)"),
        ["Menu.Effect.SlideShift"]      = ("_Shift slide",              "シフト(_S)"),
        ["Menu.Effect.SlideLegato"]     = ("_Legato slide",             "レガート(_L)"),
        ["Menu.Effect.SlideIn"]         = ("_In",                       "イン(_I)"),
        ["Menu.Effect.SlideIn.FromBelow"] = ("From _below",             "下から(_B)"),
        ["Menu.Effect.SlideIn.FromAbove"] = ("From _above",             "上から(_A)"),
        ["Menu.Effect.SlideOut"]        = ("_Out",                      "アウト(_O)"),
        ["Menu.Effect.SlideOut.Downwards"] = ("_Downwards",             "下へ(_D)"),
        ["Menu.Effect.SlideOut.Upwards"]   = ("_Upwards",               "上へ(_U)"),
        ["Menu.Effect.Trill"]           = ("T_rill...",                 "トリル(_R)..."),
        ["Menu.Effect.Bend"]            = ("_Bend",                     "ベンド(_B)"),
        ["Menu.Effect.Bend.None"]       = ("_None (clear bend)",      "なし (解除)(_N)"),
        ["Menu.Effect.Bend.UpRelease"]  = ("Bend _up & release",        "上げて下げる(_U)"),
        ["Menu.Effect.Bend.UpHold"]     = ("Bend up & _hold",           "上げたまま(_H)"),
        ["Menu.Effect.Bend.PreBendRelease"] = ("_Pre-bend & release", "上げた状態から下げる(_P)"),
        ["Menu.Effect.Grace"]           = ("_Grace note...",            "装飾音符(_G)..."),
        ["Menu.Effect.StrokeDown"]      = ("Stroke _Down",              "ダウンストローク(_D)"),
        ["Menu.Effect.StrokeUp"]        = ("Stroke _Up",                "アップストローク(_U)"),
        ["Menu.Effect.ArpeggioDown"]    = ("Arpeggio Do_wn",            "ダウンアルペジオ(_W)"),
        ["Menu.Effect.ArpeggioUp"]      = ("Arpe_ggio Up",              "アップアルペジオ(_G)"),
        ["Menu.Effect.CuttingDown"]     = ("_Cutting Down",             "ダウンカッティング(_C)"),
        ["Menu.Effect.CuttingUp"]       = ("Cu_tting Up",               "アップカッティング(_T)"),
        // ストローク / アルペジオ / カッティングのサブメニュー
        ["Menu.Effect.Stroke"]          = ("_Stroke",                   "ストローク(_S)"),
        ["Menu.Effect.Arpeggio"]        = ("_Arpeggio",                 "アルペジオ(_A)"),
        ["Menu.Effect.Cutting"]         = ("_Cutting",                  "カッティング(_C)"),
        ["Menu.Effect.Sub.None"]        = ("_None",                     "なし(_N)"),
        ["Menu.Effect.Sub.Down"]        = ("_Down",                     "ダウン(_D)"),
        ["Menu.Effect.Sub.Up"]          = ("_Up",                       "アップ(_U)"),
        ["Menu.Effect.LetRing"]         = ("Let _Ring",                 "Let Ring(_R)"),
        ["Menu.Effect.LetRing.None"]    = ("_None",                     "なし(_N)"),
        ["Menu.Effect.LetRing.WithinMeasure"]   = ("Stop at _measure end",    "小節内で切る(_M)"),
        ["Menu.Effect.LetRing.AcrossMeasures"]  = ("Sustain _across measures","小節をまたいで伸ばす(_A)"),
        ["Menu.Effect.PalmMute"]        = ("_Palm Mute",                "パームミュート(_P)"),
        ["Menu.Effect.Fermata"]         = ("_Fermata",                  "フェルマータ(_F)"),
        ["Menu.Effect.Fermata.None"]    = ("_None",                     "なし(_N)"),
        ["Menu.Effect.Fermata.Normal"]  = ("Nor_mal",                   "標準(_M)"),
        ["Menu.Effect.Fermata.Short"]   = ("_Short",                    "短(_S)"),
        ["Menu.Effect.Fermata.Long"]    = ("_Long",                     "長(_L)"),
        ["Menu.Effect.Fermata.VeryLong"] = ("_Very Long",               "特長(_V)"),
        ["Menu.Effect.Golpe"]           = ("_Golpe",                    "ゴルペ(_G)"),
        ["Menu.Effect.GolpeFinger"]     = ("Golpe (_i/m/a)",            "ゴルペ (i/m/a)(_I)"),
        ["Menu.Effect.GolpeThumb"]      = ("Golpe (_p)",                "ゴルペ (p)(_P)"),
        ["Menu.Effect.Tap"]             = ("_Tap",                      "タッピング(_T)"),
        ["Menu.Effect.Tap.RightHand"]   = ("_Right hand",               "右手(_R)"),
        ["Menu.Effect.Tap.LeftHand"]    = ("_Left hand",                "左手(_L)"),
        ["Menu.Effect.Dead"]            = ("Dead note (_X)",            "デッドノート(_X)"),
        ["Menu.Effect.Ghost"]           = ("_Ghost note",               "ゴーストノート(_G)"),
        ["Menu.Effect.StemDirection"]   = ("Stem _Direction",           "符尾の向き(_D)"),
        ["Menu.Effect.StemAuto"]        = ("_Auto",                     "自動(_A)"),
        ["Menu.Effect.StemUp"]          = ("_Up",                       "上向き(_U)"),
        ["Menu.Effect.StemDown"]        = ("D_own",                     "下向き(_O)"),
        ["Cmd.StemDirection.Auto"]      = ("Stem direction: Auto",      "符尾の向き: 自動"),
        ["Cmd.StemDirection.Up"]        = ("Stem direction: Up",        "符尾の向き: 上向き"),
        ["Cmd.StemDirection.Down"]      = ("Stem direction: Down",      "符尾の向き: 下向き"),
        ["Menu.Effect.Crescendo"]       = ("Crescendo (_<)",            "クレッシェンド(_<)"),
        ["Menu.Effect.Decrescendo"]     = ("Decrescendo (_>)",          "デクレッシェンド(_>)"),

        // 挿入メニューの追加項目
        ["Menu.Insert.ChordSymbol"]      = ("Chord _Symbol...",          "コードネーム(_N)..."),

        // 音符メニュー
        ["Menu.Note.LeftFinger"]        = ("Left _Finger (1-4, T)",     "左手指(1-4, T)(_F)"),
        ["Menu.Note.LeftFinger.Clear"]  = ("_None",                     "なし(_N)"),
        ["Menu.Note.LeftFinger.ClearAll"] = ("Clear _All in Score",     "譜面全体から一括削除(_A)"),
        ["Menu.Note.RightFinger"]       = ("_Right Finger (p/i/m/a)",   "右手指(p/i/m/a)(_R)"),
        ["Menu.Note.RightFinger.Clear"] = ("_None",                     "なし(_N)"),
        ["Menu.Note.RightFinger.ClearAll"] = ("Clear _All in Score",    "譜面全体から一括削除(_A)"),

        // ----- ツールバー上のグループ名 -----
        ["Toolbar.Section.Duration"]    = ("Duration",                  "音価"),
        ["Toolbar.Section.Connect"]     = ("Connection",                "連結"),
        ["Toolbar.Section.NoteEffect"]  = ("Note Effect",               "単音装飾"),
        ["Toolbar.Section.BeatEffect"]  = ("Beat Effect",               "拍効果"),
        ["Toolbar.Section.LeftFinger"]  = ("Left Fingering",            "左手指"),
        ["Toolbar.Section.RightFinger"] = ("Right Fingering",           "右手指"),
        ["Toolbar.Section.Stem"]        = ("Stem Direction (Other voice only)", "符尾の向き (Other 専用)"),
        ["Toolbar.Section.Markers"]     = ("Measure Markers",           "小節記号"),

        // ツールバー位置トグル
        ["Toolbar.Position.ToggleHint"]  = ("Effect Toolbar (click to cycle)", "効果ツールバー (クリックで切替)"),
        ["Toolbar.Position.Left"]        = ("Left",                            "左"),
        ["Toolbar.Position.Right"]       = ("Right",                           "右"),
        ["Toolbar.Position.Hidden"]      = ("Hidden",                          "非表示"),

        // 音符 > 声部
        ["Menu.Note.Voice"]             = ("_Voice",                    "声部(_V)"),
        ["Voice.Melody"]                = ("Melody",                    "メロディ"),
        ["Voice.Bass"]                  = ("Bass",                      "ベース"),
        ["Voice.Other"]                 = ("Other",                     "その他"),
        ["Voice.All"]                   = ("All Voices",                "全声部"),
        ["Status.Voice"]                = ("Voice: ",                   "Voice: "),

        // 音符 > 音価
        ["Menu.Note.Duration"]                  = ("_Duration",         "音価(_D)"),
        ["Menu.Note.Duration.Whole"]            = ("_Whole",            "全音符(_W)"),
        ["Menu.Note.Duration.Half"]             = ("_Half",             "二分音符(_H)"),
        ["Menu.Note.Duration.Quarter"]          = ("_Quarter",          "四分音符(_Q)"),
        ["Menu.Note.Duration.Eighth"]           = ("_Eighth",           "八分音符(_E)"),
        ["Menu.Note.Duration.Sixteenth"]        = ("_Sixteenth",        "十六分音符(_S)"),
        ["Menu.Note.Duration.ThirtySecond"]     = ("_32nd",             "三十二分音符(_T)"),
        ["Menu.Note.Duration.SixtyFourth"]      = ("_64th",             "六十四分音符(_F)"),
        ["Menu.Note.Duration.Shorter"]          = ("Shorter",           "短く"),
        ["Menu.Note.Duration.Longer"]           = ("Longer",            "長く"),
        ["Menu.Note.Duration.Triplet"]          = ("_Triplet",          "3 連符(_3)"),
        ["Menu.Note.Duration.Quintuplet"]       = ("_Quintuplet",       "5 連符(_5)"),
        ["Menu.Note.Duration.Sextuplet"]        = ("_Sextuplet",        "6 連符(_6)"),
        ["Menu.Note.Duration.Septuplet"]        = ("Se_ptuplet",        "7 連符(_7)"),
        ["Menu.Note.Duration.Dots"]             = ("Do_tted",           "付点(_D)"),
        ["Menu.Note.Duration.DoubleDot"]        = ("Double dotted",     "複付点"),

        ["Status.Duration"]             = ("Duration: ",                "音価: "),
        ["Status.Zoom"]                 = ("Zoom: ",                    "Zoom: "),
        ["Status.TotalDuration"]        = ("Total time: ",              "演奏時間: "),
        ["Status.Modifier.Dotted"]        = (" (dotted)",              " (付点)"),
        ["Status.Modifier.DoubleDotted"]  = (" (double-dotted)",       " (複付点)"),
        ["Status.Modifier.Triplet"]       = (" (triplet)",             " (3 連符)"),
        ["Status.Modifier.Quintuplet"]    = (" (quintuplet)",          " (5 連符)"),
        ["Status.Modifier.Septuplet"]     = (" (septuplet)",           " (7 連符)"),

        ["Status.NaturalHarmonic.InvalidFret"] = ("Natural harmonic is only available at frets {0}", "ナチュラルハーモニクスはフレット {0} でのみ有効"),

        // 音価略称
        ["Duration.Whole"]              = ("Whole",          "全"),
        ["Duration.Half"]               = ("Half",           "二分"),
        ["Duration.Quarter"]            = ("Quarter",        "四分"),
        ["Duration.Eighth"]             = ("Eighth",         "八分"),
        ["Duration.Sixteenth"]          = ("Sixteenth",      "十六分"),
        ["Duration.ThirtySecond"]       = ("32nd",           "三十二分"),
        ["Duration.SixtyFourth"]        = ("64th",           "六十四分"),

        ["Menu.Playback"]               = ("_Playback",        "再生(_P)"),
        ["Menu.Playback.Toggle"]        = ("_Play / Stop",     "再生 / 停止(_P)"),
        ["Menu.Playback.SoundFont"]     = ("_SoundFont",       "再生音源(_S)"),
        ["Menu.Playback.SoundFont.FluidR3"] = ("_FluidR3 (bundled)", "FluidR3 (同梱)(_F)"),
        ["Menu.Playback.SoundFont.JN"]      = ("Acoustic Guitars _JN", "Acoustic Guitars JN(_J)"),
        ["Menu.Playback.Velocity"]      = ("_Velocity settings...", "ベロシティ設定(_V)..."),
        ["Menu.View.ShowDynamics"]      = ("Show _dynamics markings", "強弱記号を表示(_D)"),
        ["Menu.View.FixMeasuresPerSystem"]  = ("_Equalize measure count across all systems",
                                                "全段の小節数を揃える(_E)"),
        ["Menu.View.FixMeasuresPerSystem.Tooltip"] = ("Aligns all systems to the specified measure count. Crowded systems may auto-shrink to fewer measures.",
                                                        "指定の小節数に揃えますが、 内容が詰まった段は自動で少なくなる場合があります。"),
        ["Menu.View.FixMeasuresPerSystem.N4"] = ("_4 measures per system", "1 段 4 小節(_4)"),
        ["Menu.View.FixMeasuresPerSystem.N3"] = ("_3 measures per system", "1 段 3 小節(_3)"),
        ["Menu.View.FixMeasuresPerSystem.N2"] = ("_2 measures per system", "1 段 2 小節(_2)"),
        ["Menu.View.FixMeasuresPerSystem.N1"] = ("_1 measure per system",  "1 段 1 小節(_1)"),
        ["Menu.View.ResetAllSystemLayout"]    = ("Reset _all system layout (auto)", "全段の小節数を自動に戻す(_A)"),
        ["Dialog.Confirm.ResetAllSystemLayout"] = ("Reset the measure count of all systems to auto. Manual grow/shrink adjustments will be cleared. Continue?",
                                                    "全ての段の小節数を自動に戻します。手動で調整した段の増減はクリアされます。よろしいですか？"),

        // 挿入メニューの dynamics ネスト
        ["Menu.Insert.Dynamics"]        = ("_Dynamics marking",   "強弱記号(_D)"),
        ["Menu.Insert.Dynamics.Pp"]     = ("_pp",                 "pp(_1)"),
        ["Menu.Insert.Dynamics.P"]      = ("p (_2)",              "p(_2)"),
        ["Menu.Insert.Dynamics.Mp"]     = ("_mp",                 "mp(_3)"),
        ["Menu.Insert.Dynamics.Mf"]     = ("_mf",                 "mf(_4)"),
        ["Menu.Insert.Dynamics.F"]      = ("_f",                  "f(_5)"),
        ["Menu.Insert.Dynamics.Ff"]     = ("_ff",                 "ff(_6)"),
        ["Menu.Insert.Dynamics.Clear"]  = ("_None",               "なし(_N)"),

        // ツールバー
        ["Toolbar.Dynamics.Tooltip"]    = ("Dynamics marking (pp..ff)", "強弱記号 (pp..ff)"),

        // ベロシティ設定ダイアログ
        ["Dialog.Velocity.Title"]         = ("Velocity Settings",          "ベロシティ設定"),
        ["Dialog.Velocity.Group.VoiceBase"] = ("Voice base velocity",      "声部別 基本ベロシティ"),
        ["Dialog.Velocity.Group.Dynamics"]  = ("Dynamics shift amount",    "強弱記号別 シフト量"),
        ["Dialog.Velocity.Group.Effects"]   = ("Effect override velocities","効果による上書きベロシティ"),
        ["Dialog.Velocity.Voice.Melody"]    = ("Melody",                   "メロディ"),
        ["Dialog.Velocity.Voice.Bass"]      = ("Bass",                     "ベース"),
        ["Dialog.Velocity.Voice.Other"]     = ("Other",                    "その他"),
        ["Dialog.Velocity.Dynamics.Pp"]     = ("pp",                       "pp"),
        ["Dialog.Velocity.Dynamics.P"]      = ("p",                        "p"),
        ["Dialog.Velocity.Dynamics.Mp"]     = ("mp",                       "mp"),
        ["Dialog.Velocity.Dynamics.Mf"]     = ("mf (reference)",           "mf (基準)"),
        ["Dialog.Velocity.Dynamics.F"]      = ("f",                        "f"),
        ["Dialog.Velocity.Dynamics.Ff"]     = ("ff",                       "ff"),
        ["Dialog.Velocity.Effect.Accent"]   = ("Accent",                   "アクセント"),
        ["Dialog.Velocity.Effect.PalmMute"] = ("Palm Mute",                "パームミュート"),
        ["Dialog.Velocity.Effect.Ghost"]    = ("Ghost note",               "ゴーストノート"),
        ["Dialog.Velocity.Effect.Dead"]     = ("Dead note",                "デッドノート"),
        ["Dialog.Velocity.Effect.Connection"] = ("Hammer-on / Pull-off / Slide", "ハンマリング / プリング / スライド"),
        ["Dialog.Velocity.Reset"]           = ("_Reset to defaults",       "初期化(_R)"),
        ["Dialog.Velocity.Close"]           = ("_Close",                   "閉じる(_C)"),
        ["Playback.SoundFontNotFound"]  = ("SoundFont file not found:\n{0}", "SoundFont ファイルが見つかりません:\n{0}"),

        ["Playback.SoundFont.JnMissing"]        = ("Acoustic Guitars JN not found. Put its .sf2 file in the Assets\\SoundFonts folder.", "Acoustic Guitars JN が見つかりません。.sf2 ファイルを Assets\\SoundFonts フォルダに入れてください。"),
        ["Playback.SoundFont.JnGuideText"]      = ("Acoustic Guitars JN is a free guitar SoundFont. It is not bundled with this app because its license does not clearly permit redistribution.\n\nDownload it from the page below, then put the .sf2 file in the app's Assets\\SoundFonts folder (the same folder as the bundled FluidR3). After that you can select it from the menu.", "Acoustic Guitars JN は無料のギター音源です。再配布が許諾されているか確認できないため、本アプリには同梱していません。\n\n下記のページから入手し、ダウンロードした .sf2 ファイルを、アプリの Assets\\SoundFonts フォルダ (同梱の FluidR3 と同じ場所) に入れてください。その後、メニューでこの音源を選べるようになります。"),
        ["Menu.View"]                   = ("_View",            "表示(_V)"),
        ["Menu.View.Language"]          = ("_Language",        "言語(_L)"),
        ["Menu.View.Language.En"]       = ("English",          "English"),
        ["Menu.View.Language.Ja"]       = ("Japanese (日本語)", "日本語"),
        ["Menu.View.Theme"]             = ("_Theme",           "テーマ(_T)"),
        ["Menu.View.Theme.Light"]       = ("_Light",           "ライト(_L)"),
        ["Menu.View.Theme.Dark"]        = ("_Dark",            "ダーク(_D)"),
        ["Menu.View.Zoom"]              = ("_Zoom",            "ズーム(_Z)"),
        ["Menu.View.Zoom.In"]           = ("Zoom _In",         "拡大(_I)"),
        ["Menu.View.Zoom.Out"]          = ("Zoom _Out",        "縮小(_O)"),
        ["Menu.View.Zoom.FitWindowWidth"] = ("Fit to _Window Width", "ウインドウ幅に合わせる(_W)"),
        ["Menu.View.Zoom.FitPage"]      = ("_Fit Page",        "ページ全体表示(_F)"),
        ["Menu.View.NextPage"]          = ("_Next Page",       "次のページ(_N)"),
        ["Menu.View.PrevPage"]          = ("_Previous Page",   "前のページ(_P)"),

        // 挿入 / 音符 / コンテキストメニュー
        ["Menu.Insert.HideRests"]            = ("Hide Voice _Rests",                 "声部の休符を非表示(_R)"),
        ["Menu.Insert.HideRests.Melody"]     = ("_Melody",                           "メロディ(_M)"),
        ["Menu.Insert.HideRests.Bass"]       = ("_Bass",                             "ベース(_B)"),
        ["Menu.Insert.HideRests.Other"]      = ("_Other",                            "その他(_O)"),
        ["Menu.Insert.HideRests.ClearIndividual"] = ("Clear _Individual Hidden Rests","個別非表示を一括解除(_I)"),
        ["Menu.Note.SwingFeel"]                = ("_Swing / Shuffle Feel",      "シャッフル / スウィング(_S)"),
        ["Menu.Note.SwingFeel.Straight"]       = ("_Straight",                  "ストレート(_S)"),
        ["Menu.Note.SwingFeel.Triplet"]        = ("Swing (_triplet)",           "スウィング (三連)(_T)"),
        ["Menu.Note.SwingFeel.Dotted"]         = ("Swing (_dotted)",            "スウィング (付点)(_D)"),
        ["Menu.Note.SwingFeel.SixteenthTriplet"] = ("_16th swing (triplet)",          "16 分シャッフル (三連)(_1)"),
        ["Menu.Note.SwingFeel.SixteenthDotted"]  = ("16th swing (dot_ted)",           "16 分シャッフル (付点)(_6)"),
        ["Context.SwingFeelChange"]            = ("Swing Feel Change at this Measure", "この小節で Swing Feel 切替"),
        ["Context.SwingFeelChange.None"]       = ("(no change)",                   "(変更なし)"),
        ["Context.TempoChange"]                  = ("Tempo Change at this Position...", "この位置でテンポ変更..."),
        ["Dialog.TempoChange.Title"]             = ("Tempo Change",                   "テンポ変更"),
        ["Dialog.TempoChange.NoChange"]          = ("(no change at this position)",   "(この位置では変更なし)"),
        ["Dialog.TempoChange.SetTempo"]          = ("Change tempo to (BPM):",         "テンポを変更 (BPM):"),
        ["Dialog.TempoChange.Effective"]         = ("Effective tempo entering this position: ♩ = {0}", "この位置直前の有効テンポ: ♩ = {0}"),
        ["Context.TimeSignatureChange"]          = ("Time Signature Change at this Measure...", "この小節で拍子変更..."),
        ["Dialog.TimeSigChange.Title"]           = ("Measure Time Signature Change",  "小節拍子変更"),
        ["Dialog.TimeSigChange.NoChange"]        = ("(no change at this measure)",    "(この小節では変更なし)"),
        ["Dialog.TimeSigChange.SetTo"]           = ("Change time signature to:",      "拍子を変更:"),
        ["Dialog.TimeSigChange.Effective"]       = ("Effective time signature entering this measure: {0}", "この小節開始時点の有効拍子: {0}"),
        ["Context.KeySignatureChange"]           = ("Key Signature Change at this Measure...", "この小節で調号変更..."),
        ["Dialog.KeySigChange.Title"]            = ("Measure Key Signature Change",   "小節調号変更"),
        ["Dialog.KeySigChange.NoChange"]         = ("(no change at this measure)",    "(この小節では変更なし)"),
        ["Dialog.KeySigChange.SetTo"]            = ("Change key signature to:",       "調号を変更:"),
        ["Dialog.KeySigChange.Effective"]        = ("Effective key entering this measure: {0}", "この小節開始時点の有効調号: {0}"),
        ["Context.BeamBreak"]                  = ("Beam: _Break",              "連桁: 切る(_B)"),
        ["Context.BeamJoin"]                   = ("Beam: _Join (auto)",        "連桁: 繋ぐ (自動)(_J)"),
        ["Context.Cut"]                        = ("Cu_t",                      "切り取り(_T)"),
        ["Context.Copy"]                       = ("_Copy",                     "コピー(_C)"),
        ["Context.Paste"]                      = ("_Paste",                    "貼り付け(_P)"),
        ["Context.PasteInsert"]                = ("Paste-_Insert",             "挿入(_N)"),
        ["Context.HideRest"]                   = ("Hide rest",                 "休符を非表示"),
        ["Context.ShowRest"]                   = ("Show rest",                 "休符を表示"),
        ["Context.HideAllRestsInMeasure"]      = ("Hide all rests in this measure",  "この小節の休符を全て非表示"),
        ["Context.ShowAllHiddenRestsInMeasure"]= ("Show all hidden rests in this measure", "この小節の非表示休符を全て表示"),
        ["Context.HideAllRestsInSelectedMeasures"] = ("Hide all rests in selected measures", "選択小節の休符を全て非表示"),
        ["Context.ShowAllHiddenRestsInSelectedMeasures"] = ("Show all hidden rests in selected measures", "選択小節の非表示休符を全て表示"),
        ["Context.Tuplet"]                     = ("_Tuplet",                   "連符(_T)"),
        ["Context.GrowSystem"]                 = ("_Extend this system by one measure", "この段を 1 小節 増やす(_E)"),
        ["Context.ShrinkSystem"]               = ("S_hrink this system by one measure", "この段を 1 小節 減らす(_H)"),
        ["Context.ResetSystemLayout"]          = ("_Reset this system layout (auto)",   "この段の小節数を自動に戻す(_R)"),
        ["Context.FixMeasuresPerSystemFromHere"] = ("E_qualize measure count from this system onward", "この段以降の小節数を揃える(_Q)"),
        ["Context.FixMeasuresPerSystemFromHere.Tooltip"] = ("Aligns this and following systems to the specified measure count. Crowded systems may auto-shrink to fewer measures.", "指定の小節数に揃えますが、 内容が詰まった段は自動で少なくなる場合があります。"),
        ["Context.FixMeasuresPerSystemFromHere.N4"] = ("_4 measures per system", "1 段 4 小節(_4)"),
        ["Context.FixMeasuresPerSystemFromHere.N3"] = ("_3 measures per system", "1 段 3 小節(_3)"),
        ["Context.FixMeasuresPerSystemFromHere.N2"] = ("_2 measures per system", "1 段 2 小節(_2)"),
        ["Context.FixMeasuresPerSystemFromHere.N1"] = ("_1 measure per system",  "1 段 1 小節(_1)"),
        ["Context.ResetSystemLayoutFromHere"]  = ("Reset system layout from this system onward (a_uto)", "この段以降の小節数を自動に戻す(_U)"),
        ["Context.MeasureInsertAfter"]         = ("Insert measure _after this", "この小節の後ろに追加(_A)"),
        ["Context.MeasureInsertBefore"]        = ("Insert measure _before this","この小節の前に追加(_B)"),
        ["Context.MeasureDelete"]              = ("_Delete this measure",      "この小節を削除(_D)"),
        ["Context.MeasureDeleteSelected"]      = ("_Delete selected measures", "選択小節を削除(_D)"),

        // ヘルプ
        ["Menu.Help"]                   = ("_Help",            "ヘルプ(_H)"),
        ["Menu.Help.About"]             = ("_About...",        "バージョン情報(_A)..."),
        ["Menu.Help.ReadMe"]            = ("_ReadMe",          "ReadMe(_R)"),
        ["Menu.Help.OpenAppDataFolder"] = ("Open _Settings Folder", "設定ファイル保存フォルダを開く(_L)"),

        // ダイアログ
        ["Dialog.Save.Title"]           = ("Save Score",       "楽譜を保存"),
        ["Dialog.Open.Title"]           = ("Open Score",       "楽譜を開く"),
        ["Dialog.MusicXmlImport.Title"] = ("Import MusicXML (*.xml) file",  "MusicXML (*.xml) ファイルをインポート"),
        ["Dialog.GpImport.Title"]       = ("Import Guitar Pro (*.gp) file", "Guitar Pro (*.gp) ファイルをインポート"),
        ["Dialog.PdfExport.Title"]      = ("Export to PDF",    "PDF として保存"),
        ["Dialog.Confirm.Title"]        = ("Confirm",          "確認"),
        ["Dialog.Confirm.Discard"]      = ("There are unsaved changes. Discard them?", "保存されていない変更があります。破棄しますか？"),
        ["Dialog.Error.Title"]          = ("Error",            "エラー"),
        ["Dialog.Error.OpenFailed"]            = ("Failed to open file: ", "ファイルを開けませんでした: "),
        ["Dialog.Error.MusicXmlImportFailed"]  = ("Failed to import MusicXML: ", "MusicXML のインポートに失敗しました: "),
        ["Dialog.Error.GpImportFailed"]        = ("Failed to import Guitar Pro: ", "Guitar Pro のインポートに失敗しました: "),
        ["Dialog.Error.SaveFailed"]     = ("Failed to save file: ", "ファイルを保存できませんでした: "),
        ["Dialog.Error.PdfExportFailed"] = ("Failed to export PDF: ", "PDF 出力に失敗しました: "),
        ["Dialog.Error.AudioOutputFailed"] = ("Failed to open the audio output device: ", "オーディオ出力デバイスを開けませんでした: "),
        ["Dialog.Error.FileAlreadyOpen"] = ("This file is already open in another window.", "このファイルは別のウィンドウで開かれています。"),
        ["Dialog.Error.InvalidTempo"]   = ("Tempo must be a positive number.", "テンポは正の数値で指定してください。"),
        ["Hint.Empty"]                  = ("Use File → New to create a score, or File → Open to load an existing one.",
                                            "ファイル → 新規作成 で楽譜を作成、またはファイル → 開く で既存ファイルを読み込んでください。"),

        // 確認ダイアログ
        ["Common.Yes"]                  = ("Yes",              "はい"),
        ["Common.No"]                   = ("No",               "いいえ"),

        // 情報ダイアログ (About)
        ["Dialog.About.Title"]          = ("About",                  "バージョン情報"),
        ["Dialog.About.Tagline"]        = ("A solo-guitar focused tablature editor", "ソロギター向けタブ譜エディタ"),
        ["Dialog.About.VersionPrefix"]  = ("Version",                "バージョン"),
        ["Dialog.About.Copyright"]      = ("© 2026 Zaltalor",           "© 2026 Zaltalor"),
        ["Dialog.About.Website"]        = ("zaltalor.example",          "zaltalor.example"),
        ["Dialog.About.WebsiteHint"]    = ("Visit the distribution site", "配布元サイトを開く"),

        // 新規スコアダイアログ
        ["NewScore.Title"]                   = ("New Score",                  "新規スコア"),
        ["NewScore.Field.Title"]             = ("Title",                      "タイトル"),
        ["NewScore.Field.Credits"]           = ("Credits",                   "クレジット"),
        ["NewScore.Credit.Add"]              = ("＋ Add Line",                "＋ 行を追加"),
        ["NewScore.Credit.Delete"]           = ("Delete this line",           "この行を削除"),
        ["NewScore.Credit.Visible"]          = ("Show on the score",          "譜面に表示する"),
        ["NewScore.Credit.LabelHint"]        = ("Label (e.g. Music by)",      "ラベル (例: Music by)"),
        ["NewScore.Credit.NameHint"]         = ("Name (e.g. Hana Sato)",      "名前 (例: 佐藤 花)"),
        ["NewScore.Tab.Basic"]                   = ("Basic",                       "基本"),
        ["NewScore.Tab.HeaderFooter"]            = ("Header / Footer",            "ヘッダー・フッター"),
        ["NewScore.Field.RunningHeader"]         = ("Running header (page 2 onward)", "ヘッダー (2 ページ目以降)"),
        ["NewScore.Field.RunningHeader.Hint"]    = ("Shown right-aligned at the top of every page from page 2.\nLeave empty to hide. e.g. \"Evening Heart by Hana Sato\"",
                                                     "2 ページ目以降の各ページ上部に右寄せで表示します。\n空欄にすると表示されません。例:「夕暮れハート by Hana Sato」"),
        ["NewScore.Field.FirstPageFooter"]       = ("Footer (page 1)",            "フッター (1 ページ目)"),
        ["NewScore.Field.FirstPageFooter.Hint"]  = ("Shown centered at the bottom of page 1 (e.g. a copyright notice).\nLeave empty to hide. e.g. \"＠Hana Sato 2026\"",
                                                     "1 ページ目の下部に中央寄せで表示します (著作権表示など)。\n空欄にすると表示されません。例:「＠Hana Sato 2026」"),
        ["NewScore.Field.Tuning"]            = ("Tuning",                     "チューニング"),
        ["NewScore.Field.Capo"]              = ("Capo (fret)",                "カポ (フレット)"),
        ["NewScore.Field.TimeSig"]           = ("Time Signature",             "拍子"),
        ["NewScore.Field.KeySig"]            = ("Key",                        "キー"),
        ["NewScore.Field.KeySig.Tooltip"]    = ("Select the key as played with the capo on\n(= the key seen on the fretboard).\nWith 'Show staff in concert pitch' ON,\nthe staff shows the capo-transposed concert pitch.",
                                                 "カポをした状態での\n(= 奏者が指板上で見る) キーを選択してください。\n「五線譜を実音で表示」ON のとき、\n五線譜は capo 分移調した実音キーを描画します。"),
        ["NewScore.Field.Tempo"]             = ("Tempo (BPM)",                "テンポ (BPM)"),
        ["NewScore.Field.AutoConcertKey"]    = ("Show staff in concert pitch","五線譜を実音で表示"),
        ["NewScore.Field.SwingFeel"]         = ("Swing / Shuffle Feel", "シャッフル / スウィング"),

        ["NewScore.Field.SoundProgram"]      = ("Sound",                  "音源"),
        ["Dialog.ScoreProperties.SoundProgram.Nylon"]   = ("Nylon Guitar",          "ナイロン弦"),
        ["Dialog.ScoreProperties.SoundProgram.Steel"]   = ("Steel Guitar",          "スチール弦"),
        ["Dialog.ScoreProperties.SoundProgram.Spanish"] = ("Spanish Guitar",        "スパニッシュ"),
        ["KeyMode.Major"]                    = ("Major",                      "メジャー"),
        ["KeyMode.Minor"]                    = ("Minor",                      "マイナー"),
        ["Header.Key"]                       = ("Staff Key",                  "五線譜のキー"),
        ["Header.Capo"]                      = ("Capo: fret {0}",             "カポ：{0} フレット"),

        // カスタムチューニング編集ダイアログ
        ["Tuning.Custom"]                    = ("Custom...",          "カスタム..."),
        ["CustomTuning.Title"]               = ("Custom Tuning",      "カスタムチューニング"),
        ["CustomTuning.String1"]             = ("String 1 (high)",    "1 弦 (高)"),
        ["CustomTuning.String2"]             = ("String 2",            "2 弦"),
        ["CustomTuning.String3"]             = ("String 3",            "3 弦"),
        ["CustomTuning.String4"]             = ("String 4",            "4 弦"),
        ["CustomTuning.String5"]             = ("String 5",            "5 弦"),
        ["CustomTuning.String6"]             = ("String 6 (low)",     "6 弦 (低)"),

        // ファイル関連付けダイアログ
        ["FileAssociation.FileTypeName"]     = ("Guitar Tab Builder Score", "Guitar Tab Builder 譜面"),
        ["Dialog.FileAssoc.Title"]           = ("File Association",    ".gtb ファイルの関連付け"),
        ["Dialog.FileAssoc.Description"]     = ("Registers .gtb as a Guitar Tab Builder file type with Windows. Explorer will show the correct icon and type name, and Guitar Tab Builder will appear under \"Open with\". Only the current user's settings are changed.", ".gtb ファイルを Guitar Tab Builder のファイルとして Windows に登録します。エクスプローラー上のアイコンと種類名が正しく表示され、右クリックの「プログラムから開く」に Guitar Tab Builder が並びます。変更するのは現在のユーザーの設定だけです。"),
        ["Dialog.FileAssoc.StatusLabel"]     = ("Status:",                          "現在の状態:"),
        ["Dialog.FileAssoc.Registered"]      = ("Registered",                        "登録済み"),
        ["Dialog.FileAssoc.RegisteredElsewhere"] = ("Registered, but pointing at another location", "登録済み (別の場所の実行ファイルを指しています)"),
        ["Dialog.FileAssoc.NotRegistered"]   = ("Not registered",                    "未登録"),
        ["Dialog.FileAssoc.PathLabel"]       = ("Registered program:",               "登録されている実行ファイル:"),
        ["Dialog.FileAssoc.Register"]        = ("Register",                          "関連付ける"),
        ["Dialog.FileAssoc.Unregister"]      = ("Remove",                            "解除する"),
        ["Dialog.FileAssoc.Note"]            = ("If .gtb is not associated with any application yet, this is enough to make double-click open it. If another association already exists, Windows does not let an application change the default app. Right-click a .gtb file in Explorer and choose \"Open with\" - \"Choose another app\" to pick Guitar Tab Builder.", ".gtb をまだどのアプリにも関連付けていない場合は、これだけでダブルクリックで開けるようになります。すでに別の設定がある場合、既定のアプリの切り替えは Windows の仕様上ここからは行えません。エクスプローラーで .gtb ファイルを右クリックし、「プログラムから開く」→「別のプログラムを選択」から Guitar Tab Builder を選んでください。"),
        ["Dialog.FileAssoc.Failed"]          = ("Failed to update the registry: ",    "レジストリの更新に失敗しました: "),

        // 共通ボタン
        ["Common.OK"]                   = ("OK",               "OK"),
        ["Common.Cancel"]               = ("Cancel",           "キャンセル"),
        ["Common.Close"]                = ("Close",            "閉じる"),
    };
}
