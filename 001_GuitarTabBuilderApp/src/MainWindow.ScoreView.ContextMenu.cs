/*
 * Builds the score view's right-click menu sections: measure markers, left and right fingering,
 * system layout, measure insert and delete, dynamics, beam breaks, swing feel, tempo changes and
 * time-signature changes. Each Add… method appends its items to the ItemsControl it is given, and
 * adds nothing when there is no document or editor. The methods that take a measure index also add
 * nothing when that index falls outside the first track's measure list. Check marks and enabled
 * states are read from the editor once, when the menu is built. Click handlers then call editor
 * methods, or open a dialog that applies its result through the editor.
 */
using System.Windows;
using System.Windows.Controls;
using GuitarTabBuilder.App.Dialogs;
using GuitarTabBuilder.App.Editing;
using GuitarTabBuilder.App.Input;
using GuitarTabBuilder.App.Localization;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.App;

public partial class MainWindow
{
    /// <summary>
    /// Builds the marker entries for the editor's current measure rather than for a clicked index.
    /// The rehearsal and section items go to window handlers. The repeat, volta, jump, to-coda and
    /// section-mark states are each read once here, so the check marks reflect the score as it was
    /// when the menu opened.
    /// </summary>
    private void AddMeasureMarkersContextMenu(ItemsControl menu)
    {
        // Returns before adding anything, so the menu gets no marker entries until both a document
        // and an editor exist.
        if (_document == null || _editor == null)
        {
            return;
        }

        var rehearsal = new MenuItem { Header = Strings.Get("Menu.Insert.Marker.Rehearsal") };
        rehearsal.Click += OnMarkerRehearsal;
        menu.Items.Add(rehearsal);
        var section = new MenuItem { Header = Strings.Get("Menu.Insert.Marker.Section") };
        section.Click += OnMarkerSection;
        menu.Items.Add(section);
        menu.Items.Add(new Separator());
        // A checkable toggle whose check mirrors whether the current measure already starts a
        // repeat. The click is routed to OnMarkerRepeatStart.
        var repeatStart = new MenuItem
        {
            Header = Strings.Get("Menu.Insert.Marker.RepeatStart"),
            IsCheckable = true,
            IsChecked = _editor.CurrentMeasureRepeatStart()
        };
        repeatStart.Click += OnMarkerRepeatStart;
        menu.Items.Add(repeatStart);
        var repeatEnd = new MenuItem { Header = Strings.Get("Menu.Insert.Marker.RepeatEnd") };
        // endOn and passes are read once and shared by the five options below. Off is checked when
        // no repeat end is set, and each xN option is checked only when one is set and passes
        // equals N. For example, endOn true with passes 3 checks only x3. With endOn true and
        // passes 6, none of the options is checked.
        var endOn = _editor.CurrentMeasureRepeatEnd();
        var passes = _editor.CurrentMeasureRepeatEndPasses();
        // Each call gets its own context holding this window and the repeatEnd submenu. The int is
        // the pass count, with 0 for the Off entry.
        AddRepeatEndMenuItem("Menu.Insert.Marker.RepeatEnd.Off", 0, !endOn, new MarkerPopupContext { sender = this, repeatEnd = repeatEnd });
        AddRepeatEndMenuItem("Menu.Insert.Marker.RepeatEnd.x2", 2, endOn && passes == 2, new MarkerPopupContext { sender = this, repeatEnd = repeatEnd });
        AddRepeatEndMenuItem("Menu.Insert.Marker.RepeatEnd.x3", 3, endOn && passes == 3, new MarkerPopupContext { sender = this, repeatEnd = repeatEnd });
        AddRepeatEndMenuItem("Menu.Insert.Marker.RepeatEnd.x4", 4, endOn && passes == 4, new MarkerPopupContext { sender = this, repeatEnd = repeatEnd });
        AddRepeatEndMenuItem("Menu.Insert.Marker.RepeatEnd.x5", 5, endOn && passes == 5, new MarkerPopupContext { sender = this, repeatEnd = repeatEnd });
        menu.Items.Add(repeatEnd);
        menu.Items.Add(new Separator());
        var voltaSub = new MenuItem { Header = Strings.Get("Menu.Insert.Marker.Volta") };
        // The measure's current volta numbers are read once and put into every option's context
        // together with the voltaSub submenu. The int is 0 for the None entry and 1 to 5 for the
        // numbered endings.
        var currentVoltaSet = _editor.CurrentMeasureVoltaNumbers();
        AddVoltaMenuItem(Strings.Get("Menu.Insert.Marker.Volta.None"), 0, new MarkerPopupContext { sender = this, voltaSub = voltaSub, currentVoltaSet = currentVoltaSet });
        AddVoltaMenuItem("1", 1, new MarkerPopupContext { sender = this, voltaSub = voltaSub, currentVoltaSet = currentVoltaSet });
        AddVoltaMenuItem("2", 2, new MarkerPopupContext { sender = this, voltaSub = voltaSub, currentVoltaSet = currentVoltaSet });
        AddVoltaMenuItem("3", 3, new MarkerPopupContext { sender = this, voltaSub = voltaSub, currentVoltaSet = currentVoltaSet });
        AddVoltaMenuItem("4", 4, new MarkerPopupContext { sender = this, voltaSub = voltaSub, currentVoltaSet = currentVoltaSet });
        AddVoltaMenuItem("5", 5, new MarkerPopupContext { sender = this, voltaSub = voltaSub, currentVoltaSet = currentVoltaSet });
        menu.Items.Add(voltaSub);
        var jumpSub = new MenuItem { Header = Strings.Get("Menu.Insert.Marker.Jump") };
        // One option per jump kind, None first and Fine last, each given the same currentJump and
        // jumpSub in its context.
        var currentJump = _editor.CurrentMeasureJump();
        AddJumpMenuItem("Menu.Insert.Marker.Jump.None", JumpDirectiveKind.None, new MarkerPopupContext { sender = this, jumpSub = jumpSub, currentJump = currentJump });
        AddJumpMenuItem("Menu.Insert.Marker.Jump.DaCapo", JumpDirectiveKind.DaCapo, new MarkerPopupContext { sender = this, jumpSub = jumpSub, currentJump = currentJump });
        AddJumpMenuItem("Menu.Insert.Marker.Jump.DaCapoAlFine", JumpDirectiveKind.DaCapoAlFine, new MarkerPopupContext { sender = this, jumpSub = jumpSub, currentJump = currentJump });
        AddJumpMenuItem("Menu.Insert.Marker.Jump.DaCapoAlCoda", JumpDirectiveKind.DaCapoAlCoda, new MarkerPopupContext { sender = this, jumpSub = jumpSub, currentJump = currentJump });
        AddJumpMenuItem("Menu.Insert.Marker.Jump.DaCapoAlDoubleCoda", JumpDirectiveKind.DaCapoAlDoubleCoda, new MarkerPopupContext { sender = this, jumpSub = jumpSub, currentJump = currentJump });
        AddJumpMenuItem("Menu.Insert.Marker.Jump.DalSegno", JumpDirectiveKind.DalSegno, new MarkerPopupContext { sender = this, jumpSub = jumpSub, currentJump = currentJump });
        AddJumpMenuItem("Menu.Insert.Marker.Jump.DalSegnoAlFine", JumpDirectiveKind.DalSegnoAlFine, new MarkerPopupContext { sender = this, jumpSub = jumpSub, currentJump = currentJump });
        AddJumpMenuItem("Menu.Insert.Marker.Jump.DalSegnoAlCoda", JumpDirectiveKind.DalSegnoAlCoda, new MarkerPopupContext { sender = this, jumpSub = jumpSub, currentJump = currentJump });
        AddJumpMenuItem("Menu.Insert.Marker.Jump.DalSegnoAlDoubleCoda", JumpDirectiveKind.DalSegnoAlDoubleCoda, new MarkerPopupContext { sender = this, jumpSub = jumpSub, currentJump = currentJump });
        AddJumpMenuItem("Menu.Insert.Marker.Jump.DalDoubleSegno", JumpDirectiveKind.DalDoubleSegno, new MarkerPopupContext { sender = this, jumpSub = jumpSub, currentJump = currentJump });
        AddJumpMenuItem("Menu.Insert.Marker.Jump.DalDoubleSegnoAlFine", JumpDirectiveKind.DalDoubleSegnoAlFine, new MarkerPopupContext { sender = this, jumpSub = jumpSub, currentJump = currentJump });
        AddJumpMenuItem("Menu.Insert.Marker.Jump.DalDoubleSegnoAlCoda", JumpDirectiveKind.DalDoubleSegnoAlCoda, new MarkerPopupContext { sender = this, jumpSub = jumpSub, currentJump = currentJump });
        AddJumpMenuItem("Menu.Insert.Marker.Jump.DalDoubleSegnoAlDoubleCoda", JumpDirectiveKind.DalDoubleSegnoAlDoubleCoda, new MarkerPopupContext { sender = this, jumpSub = jumpSub, currentJump = currentJump });
        AddJumpMenuItem("Menu.Insert.Marker.Jump.Fine", JumpDirectiveKind.Fine, new MarkerPopupContext { sender = this, jumpSub = jumpSub, currentJump = currentJump });
        menu.Items.Add(jumpSub);
        var toCodaSub = new MenuItem { Header = Strings.Get("Menu.Insert.Marker.ToCoda") };
        // Same pattern with three choices: none, to coda and to double coda, all sharing the
        // current to-coda value.
        var currentToCoda = _editor.CurrentMeasureToCodaDirective();
        AddToCodaMenuItem("Menu.Insert.Marker.ToCoda.None", ToCodaDirectiveKind.None, new MarkerPopupContext { sender = this, toCodaSub = toCodaSub, currentToCoda = currentToCoda });
        AddToCodaMenuItem("Menu.Insert.Marker.ToCoda.ToCoda", ToCodaDirectiveKind.ToCoda, new MarkerPopupContext { sender = this, toCodaSub = toCodaSub, currentToCoda = currentToCoda });
        AddToCodaMenuItem("Menu.Insert.Marker.ToCoda.ToDoubleCoda", ToCodaDirectiveKind.ToDoubleCoda, new MarkerPopupContext { sender = this, toCodaSub = toCodaSub, currentToCoda = currentToCoda });
        menu.Items.Add(toCodaSub);
        var sectionMarkSub = new MenuItem { Header = Strings.Get("Menu.Insert.Marker.SectionMark") };
        // Same pattern again with five section-mark choices; the None entry comes first.
        var currentSectionMark = _editor.CurrentMeasureSectionMark();
        AddSectionMarkMenuItem("Menu.Insert.Marker.SectionMark.None", SectionMarkKind.None, new MarkerPopupContext { sender = this, sectionMarkSub = sectionMarkSub, currentSectionMark = currentSectionMark });
        AddSectionMarkMenuItem("Menu.Insert.Marker.SectionMark.Segno", SectionMarkKind.Segno, new MarkerPopupContext { sender = this, sectionMarkSub = sectionMarkSub, currentSectionMark = currentSectionMark });
        AddSectionMarkMenuItem("Menu.Insert.Marker.SectionMark.Coda", SectionMarkKind.Coda, new MarkerPopupContext { sender = this, sectionMarkSub = sectionMarkSub, currentSectionMark = currentSectionMark });
        AddSectionMarkMenuItem("Menu.Insert.Marker.SectionMark.DoubleSegno", SectionMarkKind.DoubleSegno, new MarkerPopupContext { sender = this, sectionMarkSub = sectionMarkSub, currentSectionMark = currentSectionMark });
        AddSectionMarkMenuItem("Menu.Insert.Marker.SectionMark.DoubleCoda", SectionMarkKind.DoubleCoda, new MarkerPopupContext { sender = this, sectionMarkSub = sectionMarkSub, currentSectionMark = currentSectionMark });
        menu.Items.Add(sectionMarkSub);
    }

    /// <summary>
    /// Needs only the editor; unlike the marker menu it does not check _document. The shown label
    /// and the value string match for digits 1 to 4. The "T" label passes "5", and the localized
    /// clear entry passes "0".
    /// </summary>
    private void AddLeftFingerContextMenu(ItemsControl menu)
    {
        if (_editor == null)
        {
            return;
        }

        var sub = new MenuItem { Header = Strings.Get("Menu.Note.LeftFinger") };
        AddLeftFingerItem("1", "1", new FingerSubMenuCtx { sender = this, sub = sub });
        AddLeftFingerItem("2", "2", new FingerSubMenuCtx { sender = this, sub = sub });
        AddLeftFingerItem("3", "3", new FingerSubMenuCtx { sender = this, sub = sub });
        AddLeftFingerItem("4", "4", new FingerSubMenuCtx { sender = this, sub = sub });
        AddLeftFingerItem("T", "5", new FingerSubMenuCtx { sender = this, sub = sub });
        AddLeftFingerItem(Strings.Get("Menu.Note.LeftFinger.Clear"), "0", new FingerSubMenuCtx { sender = this, sub = sub });
        // The separator divides the per-note choices from the clear-all entry, which goes to
        // OnClearAllLeftFingers.
        sub.Items.Add(new Separator());
        var clearAll = new MenuItem { Header = Strings.Get("Menu.Note.LeftFinger.ClearAll") };
        clearAll.Click += OnClearAllLeftFingers;
        sub.Items.Add(clearAll);
        menu.Items.Add(sub);
    }

    /// <summary>
    /// Mirrors the left-finger menu: it needs only the editor, builds a submenu of letter choices
    /// plus a clear entry, and ends with a clear-all entry routed to OnClearAllRightFingers.
    /// </summary>
    private void AddRightFingerContextMenu(ItemsControl menu)
    {
        if (_editor == null)
        {
            return;
        }

        var sub = new MenuItem { Header = Strings.Get("Menu.Note.RightFinger") };
        // The shown label is the short letter, and the second argument is the value name passed to
        // the item builder. The clear entry uses "None".
        AddRightFingerItem("p", "Thumb", new FingerSubMenuCtx { sender = this, sub = sub });
        AddRightFingerItem("i", "Index", new FingerSubMenuCtx { sender = this, sub = sub });
        AddRightFingerItem("m", "Middle", new FingerSubMenuCtx { sender = this, sub = sub });
        AddRightFingerItem("a", "Annular", new FingerSubMenuCtx { sender = this, sub = sub });
        AddRightFingerItem(Strings.Get("Menu.Note.RightFinger.Clear"), "None", new FingerSubMenuCtx { sender = this, sub = sub });
        sub.Items.Add(new Separator());
        var clearAll = new MenuItem { Header = Strings.Get("Menu.Note.RightFinger.ClearAll") };
        clearAll.Click += OnClearAllRightFingers;
        sub.Items.Add(clearAll);
        menu.Items.Add(sub);
    }

    /// <summary>
    /// Works on the whole system that contains measureIndex, as reported by the score view. It
    /// offers grow, shrink and reset for that system, then a fixed-measures-per-system submenu and
    /// a reset covering everything from the system's first measure on.
    /// </summary>
    private void AddSystemSizeContextMenu(ItemsControl menu, int measureIndex)
    {
        if (_document == null || _editor == null)
        {
            return;
        }

        // The first track's measure list serves as the bounds. With no tracks, or an index outside
        // 0 to Count-1, nothing is added.
        var firstTrack = _document.Score.Tracks.Count > 0 ? _document.Score.Tracks[0] : null;
        if (firstTrack == null || measureIndex < 0 || measureIndex >= firstTrack.Measures.Count)
        {
            return;
        }

        // A null range means the score view has no system for this measure, so the menu is left
        // unchanged.
        var range = _scoreView.GetSystemRangeContaining(measureIndex);
        if (range == null)
        {
            return;
        }

        var (first, count) = range.Value;
        // next is the index just past the system, and grow is offered only when a measure exists
        // there. Example: first 8 and count 4 in a 20-measure track give next 12, so grow appears.
        // A system with first 16 and count 4 gives next 20, so it does not.
        var next = first + count;
        var added = false;
        if (next < firstTrack.Measures.Count)
        {
            var grow = new MenuItem { Header = Strings.Get("Context.GrowSystem") };
            // The lambda captures first and count as they were at build time.
            grow.Click += (_, _) => _editor.GrowSystemByOne(first, count);
            menu.Items.Add(grow);
            added = true;
        }

        // Shrink is offered only for a system of two or more measures. For example, first 4 and
        // count 3 satisfy both tests (3 > 1 and 6 > 0).
        if (count > 1 && first + count - 1 > 0)
        {
            var shrink = new MenuItem { Header = Strings.Get("Context.ShrinkSystem") };
            shrink.Click += (_, _) => _editor.ShrinkSystemByOne(first, count);
            menu.Items.Add(shrink);
            added = true;
        }

        // Reset appears only when the editor reports layout flags somewhere in this system's
        // measures.
        if (_editor.HasSystemLayoutFlags(first, count))
        {
            var reset = new MenuItem { Header = Strings.Get("Context.ResetSystemLayout") };
            reset.Click += (_, _) => _editor.ResetSystemLayoutFlags(first, count);
            menu.Items.Add(reset);
            added = true;
        }

        // The separator is added only if at least one of grow, shrink or reset was added, so none
        // appears when all three were skipped.
        if (added)
        {
            menu.Items.Add(new Separator());
        }

        var fix = new MenuItem
        {
            Header = Strings.Get("Context.FixMeasuresPerSystemFromHere"),
            ToolTip = Strings.Get("Context.FixMeasuresPerSystemFromHere.Tooltip")
        };
        foreach (var nCaptured in MeasuresPerSystemPresets)
        {
            var item = new MenuItem { Header = Strings.Get($"Context.FixMeasuresPerSystemFromHere.N{nCaptured}") };
            // A C# foreach variable is fresh on each iteration, so every lambda keeps its own
            // preset count.
            item.Click += (_, _) =>
            {
                // LS は現在 scoreView に投影しているレイアウトの systemFirsts をそのまま持つ。
                // 分割位置だけを上書きする要求なので、ここで投影済みの順序をそのまま使う。
                var systemFirstsBefore = _scoreView.GetSystemFirstsBefore(first);
                _editor.ApplyFixedMeasuresPerSystemFromMeasure(first, nCaptured, systemFirstsBefore);
            };
            fix.Items.Add(item);
        }
        menu.Items.Add(fix);

        // remaining counts the measures from the system's start to the track's end. For example,
        // 20 measures with first 8 gives 12, so flags are checked over measures 8 to 19 before the
        // reset-from-here item is offered.
        var remaining = firstTrack.Measures.Count - first;
        if (remaining > 0 && _editor.HasSystemLayoutFlags(first, remaining))
        {
            var resetFrom = new MenuItem { Header = Strings.Get("Context.ResetSystemLayoutFromHere") };
            resetFrom.Click += (_, _) => _editor.ResetSystemLayoutFlagsFromMeasure(first);
            menu.Items.Add(resetFrom);
        }
    }

    /// <summary>
    /// measureIndex only decides whether the items appear. Their clicks call parameterless editor
    /// methods that act on the editor's own cursor and selection. GestureFor supplies the shortcut
    /// text shown beside each item.
    /// </summary>
    private void AddMeasureInsertDeleteContextMenu(ItemsControl menu, int measureIndex)
    {
        if (_document == null || _editor == null)
        {
            return;
        }

        var firstTrack = _document.Score.Tracks.Count > 0 ? _document.Score.Tracks[0] : null;
        if (firstTrack == null || measureIndex < 0 || measureIndex >= firstTrack.Measures.Count)
        {
            return;
        }

        var insertAfter = new MenuItem
        {
            Header = Strings.Get("Context.MeasureInsertAfter"),
            InputGestureText = GestureFor(CommandId.InsertMeasureAfter)
        };
        insertAfter.Click += (_, _) => _editor.InsertMeasureAfter();
        menu.Items.Add(insertAfter);
        var insertBefore = new MenuItem
        {
            Header = Strings.Get("Context.MeasureInsertBefore"),
            InputGestureText = GestureFor(CommandId.InsertMeasureBefore)
        };
        insertBefore.Click += (_, _) => _editor.InsertMeasureBefore();
        menu.Items.Add(insertBefore);
        var deleteMeasures = new MenuItem
        {
            Header = Strings.Get(_editor.IsSelectedMeasureRangeMulti() ? "Context.MeasureDeleteSelected" : "Context.MeasureDelete"),
            InputGestureText = GestureFor(CommandId.InsertMeasureDelete)
        };
        deleteMeasures.Click += (_, _) => _editor.DeleteSelectedMeasures();
        menu.Items.Add(deleteMeasures);
    }

    /// <summary>
    /// The whole submenu is skipped while the cursor shows all voices. current is the dynamics of
    /// the current beat, read once and used to check one of the six levels from pp to ff.
    /// </summary>
    private void AddDynamicsContextMenu(ItemsControl menu)
    {
        if (_document == null || _editor == null || _document.Cursor.ShowAllVoices)
        {
            return;
        }

        var sub = new MenuItem { Header = Strings.Get("Menu.Insert.Dynamics") };
        var current = _editor.CurrentBeatDynamics();
        AddDynamicsContextItem(sub, "Menu.Insert.Dynamics.Pp", DynamicsKind.Pp, current);
        AddDynamicsContextItem(sub, "Menu.Insert.Dynamics.P", DynamicsKind.P, current);
        AddDynamicsContextItem(sub, "Menu.Insert.Dynamics.Mp", DynamicsKind.Mp, current);
        AddDynamicsContextItem(sub, "Menu.Insert.Dynamics.Mf", DynamicsKind.Mf, current);
        AddDynamicsContextItem(sub, "Menu.Insert.Dynamics.F", DynamicsKind.F, current);
        AddDynamicsContextItem(sub, "Menu.Insert.Dynamics.Ff", DynamicsKind.Ff, current);
        sub.Items.Add(new Separator());
        // Clear is disabled when the current beat has no dynamics, that is, when current is null.
        var clearItem = new MenuItem
        {
            Header = Strings.Get("Menu.Insert.Dynamics.Clear"),
            IsEnabled = current.HasValue
        };
        // The null-conditional call means a click does nothing if _editor is null by then.
        clearItem.Click += (_, _) => _editor?.ClearDynamics();
        sub.Items.Add(clearItem);
        menu.Items.Add(sub);
    }

    /// <summary>
    /// The item is checked when current equals kind. A null current matches no kind, so nothing is
    /// checked.
    /// </summary>
    private void AddDynamicsContextItem(MenuItem parent, string labelKey, DynamicsKind kind, DynamicsKind? current)
    {
        var item = new MenuItem
        {
            Header = Strings.Get(labelKey),
            IsCheckable = true,
            IsChecked = current == kind
        };
        item.Click += (_, _) => _editor?.SetDynamics(kind);
        parent.Items.Add(item);
    }

    /// <summary>
    /// The menu is skipped entirely when CanShowBeamMenu is false. The beam state of the range is
    /// read once. AllBroken offers only Join and AllJoined offers only Break; any other state
    /// offers both.
    /// </summary>
    private void AddBeamBreakContextMenu(ItemsControl menu, int measureIndex)
    {
        if (_document == null || _editor == null)
        {
            return;
        }

        var firstTrack = _document.Score.Tracks.Count > 0 ? _document.Score.Tracks[0] : null;
        if (firstTrack == null || measureIndex < 0 || measureIndex >= firstTrack.Measures.Count)
        {
            return;
        }

        if (!_editor.CanShowBeamMenu())
        {
            return;
        }

        var state = _editor.GetBeamBreakStateInRange();
        if (state != NoteEditor.BeamBreakState.AllBroken)
        {
            var breakItem = new MenuItem { Header = Strings.Get("Context.BeamBreak") };
            breakItem.Click += (_, _) => _editor.SetBeamBreakInRange(true);
            menu.Items.Add(breakItem);
        }

        if (state != NoteEditor.BeamBreakState.AllJoined)
        {
            var joinItem = new MenuItem { Header = Strings.Get("Context.BeamJoin") };
            joinItem.Click += (_, _) => _editor.SetBeamBreakInRange(false);
            menu.Items.Add(joinItem);
        }
    }

    /// <summary>
    /// current is the swing change stored on this measure of the first track, and effective is the
    /// feel the editor reports as in force before it. The None option is checked when the measure
    /// has no change of its own.
    /// </summary>
    private void AddSwingFeelChangeContextMenu(ItemsControl menu, int measureIndex)
    {
        if (_document == null || _editor == null)
        {
            return;
        }

        var firstTrack = _document.Score.Tracks.Count > 0 ? _document.Score.Tracks[0] : null;
        if (firstTrack == null || measureIndex < 0 || measureIndex >= firstTrack.Measures.Count)
        {
            return;
        }

        var measure = firstTrack.Measures[measureIndex];
        var current = measure.SwingFeelChange;
        var effective = _editor.GetEffectiveSwingFeelBefore(measureIndex);

        var sub = new MenuItem { Header = Strings.Get("Context.SwingFeelChange") };
        AddSwingFeelChangeOption(
            sub,
            measureIndex,
            Strings.Get("Context.SwingFeelChange.None"),
            null,
            current == null);
        sub.Items.Add(new Separator());
        // Each kind equal to the effective feel is left out. For example, an effective Straight
        // feel lists only the four swing kinds after the separator.
        AddSwingFeelChangeOptionIfDifferent(
            sub, measureIndex, effective, current, SwingFeelKind.Straight, "Menu.Note.SwingFeel.Straight");
        AddSwingFeelChangeOptionIfDifferent(
            sub, measureIndex, effective, current, SwingFeelKind.SwingTriplet, "Menu.Note.SwingFeel.Triplet");
        AddSwingFeelChangeOptionIfDifferent(
            sub, measureIndex, effective, current, SwingFeelKind.SwingDotted, "Menu.Note.SwingFeel.Dotted");
        AddSwingFeelChangeOptionIfDifferent(
            sub, measureIndex, effective, current, SwingFeelKind.SixteenthSwingTriplet, "Menu.Note.SwingFeel.SixteenthTriplet");
        AddSwingFeelChangeOptionIfDifferent(
            sub, measureIndex, effective, current, SwingFeelKind.SixteenthSwingDotted, "Menu.Note.SwingFeel.SixteenthDotted");
        menu.Items.Add(sub);
    }

    private void AddSwingFeelChangeOptionIfDifferent(
        MenuItem parent,
        int measureIndex,
        SwingFeelKind effective,
        SwingFeelKind? current,
        SwingFeelKind kind,
        string labelKey)
    {
        // Skips the kind already in force before this measure; otherwise adds it, checked when the
        // measure's own change equals it.
        if (kind == effective)
        {
            return;
        }

        AddSwingFeelChangeOption(parent, measureIndex, Strings.Get(labelKey), kind, current == kind);
    }

    /// <summary>
    /// A null value is the None option. The click passes measureIndex and value, both captured at
    /// build time, to SetMeasureSwingFeelChange.
    /// </summary>
    private void AddSwingFeelChangeOption(
        MenuItem parent,
        int measureIndex,
        string label,
        SwingFeelKind? value,
        bool isChecked)
    {
        var item = new MenuItem
        {
            Header = label,
            IsCheckable = true,
            IsChecked = isChecked
        };
        item.Click += (_, _) => _editor?.SetMeasureSwingFeelChange(measureIndex, value);
        parent.Items.Add(item);
    }

    /// <summary>
    /// Converts slotIndex to a time position within the measure when the menu is built, and checks
    /// the item when a tempo change already sits there. The click opens the dialog with that
    /// measure and position.
    /// </summary>
    private void AddTempoChangeContextMenu(ItemsControl menu, int measureIndex, int slotIndex)
    {
        if (_document == null || _editor == null)
        {
            return;
        }

        var firstTrack = _document.Score.Tracks.Count > 0 ? _document.Score.Tracks[0] : null;
        if (firstTrack == null || measureIndex < 0 || measureIndex >= firstTrack.Measures.Count)
        {
            return;
        }

        var timePosition = _editor.GetSlotTimePosition(measureIndex, slotIndex);
        var currentTempo = _editor.GetTempoChangeAtTimePosition(measureIndex, timePosition);

        var item = new MenuItem
        {
            Header = Strings.Get("Context.TempoChange"),
            IsCheckable = true,
            IsChecked = currentTempo.HasValue
        };
        item.Click += (_, _) => OpenTempoChangeDialog(measureIndex, timePosition);
        menu.Items.Add(item);
    }

    /// <summary>
    /// Repeats the same guards when the dialog is about to open. It reads the existing tempo and
    /// the effective tempo before the position at that moment, then hands both to the dialog.
    /// </summary>
    private void OpenTempoChangeDialog(int measureIndex, Rational timePosition)
    {
        if (_document == null || _editor == null)
        {
            return;
        }

        var firstTrack = _document.Score.Tracks.Count > 0 ? _document.Score.Tracks[0] : null;
        if (firstTrack == null || measureIndex < 0 || measureIndex >= firstTrack.Measures.Count)
        {
            return;
        }

        var currentTempo = _editor.GetTempoChangeAtTimePosition(measureIndex, timePosition);
        var effectiveTempoBefore = _editor.GetEffectiveTempoBeforeSlot(measureIndex, timePosition);
        var dialog = new TempoChangeDialog(currentTempo, effectiveTempoBefore) { Owner = this };
        // ShowDialog returns false or null when the dialog is cancelled or closed, and the score
        // is left unchanged. Only a true result applies dialog.Result.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        _editor.SetTempoChangeAtTimePosition(measureIndex, timePosition, dialog.Result);
    }

    /// <summary>
    /// The item is checked when this measure on the first track already carries a time-signature
    /// change. The click passes only the index on to OpenTimeSignatureChangeDialog.
    /// </summary>
    private void AddTimeSignatureChangeContextMenu(ItemsControl menu, int measureIndex)
    {
        if (_document == null || _editor == null)
        {
            return;
        }

        var firstTrack = _document.Score.Tracks.Count > 0 ? _document.Score.Tracks[0] : null;
        if (firstTrack == null || measureIndex < 0 || measureIndex >= firstTrack.Measures.Count)
        {
            return;
        }

        var existing = firstTrack.Measures[measureIndex].TimeSignatureChange;
        var item = new MenuItem
        {
            Header = Strings.Get("Context.TimeSignatureChange"),
            IsCheckable = true,
            IsChecked = existing.HasValue
        };
        item.Click += (_, _) => OpenTimeSignatureChangeDialog(measureIndex);
        menu.Items.Add(item);
    }
}
