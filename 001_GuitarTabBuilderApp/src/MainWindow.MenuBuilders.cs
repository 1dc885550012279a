using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GuitarTabBuilder.App.AppState;
using GuitarTabBuilder.App.Input;
using GuitarTabBuilder.App.Localization;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.App
{
    /// <summary>
    /// Main window.
    /// </summary>
    public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// Explicit measures-per-system presets exposed by the segmented control.
        /// </summary>
        private static readonly int[] MeasuresPerSystemPresets = { 4, 3, 2, 1 };

        /// <summary>
        /// Well-known section name suggestions surfaced from the segmented control.
        /// Index 0 is the empty (clear) entry.
        /// </summary>
        private static readonly string[] SectionNameSuggestions =
        {
            "",
            "Intro", "Verse", "Pre-Chorus", "Chorus", "Bridge",
            "Solo", "Interlude", "Outro", "Coda",
        };

        /// <summary>
        /// Toolbox tuplet palette. Display label + canonical kind.
        /// </summary>
        private static readonly (string Label, Tuplet Kind)[] _toolbarTupletKinds =
        {
            ("– 3 –", Tuplet.Triplet),
            ("– 5 –", Tuplet.Quintuplet),
            ("– 6 –", Tuplet.Sextuplet),
            ("– 7 –", Tuplet.Septuplet),
        };

        /// <summary>
        /// Hooked to window closing. It never sets e.Cancel, so this handler never blocks the
        /// close.
        /// </summary>
        private void OnClosing(object? sender, CancelEventArgs e)
        {
            // Persist window geometry, then the theme, SoundFont and effect toolbar preferences.
            SaveCurrentWindowState();

            AppPreferencesStore.Save(new AppPreferences(_currentTheme, _currentSoundFont, _currentEffectToolbarPosition));
        }

        /// <summary>
        /// Status-bar hint surfaced when the JN SoundFont is not available.
        /// </summary>
        private void OnSoundFontJnMissing(object? sender, RoutedEventArgs e)
        {
            ShowTransientStatus(Strings.Get("Playback.SoundFont.JnMissing"));
        }

        // ---------- Shortcuts submenu refresh ----------

        /// <summary>Formats the current binding for <paramref name="id"/> and assigns it to a menu's <see cref="System.Windows.Controls.MenuItem.InputGestureText"/>.</summary>
        private static void SetGesture(MenuItem item, CommandId id, KeyBindingTable t)
            => item.InputGestureText = KeyGestureFormatter.Format(t.Get(id));

        // ---------- Marker popup helpers ----------

        /// <summary>Context shared by the marker popup builders. Each section's radio group keys off this to check its own children.</summary>
        private sealed class MarkerPopupContext
        {
            /// <summary>
            /// These fields start as null!, so a builder must assign every submenu it uses before
            /// calling an Add*MenuItem helper. Otherwise adding an item throws.
            /// </summary>
            public MainWindow sender = null!;
            public MenuItem repeatEnd = null!;
            /// <summary>
            /// An empty list means the measure has no volta endings. The value-0 entry is checked
            /// only in that case.
            /// </summary>
            public IReadOnlyList<int> currentVoltaSet = Array.Empty<int>();
            public MenuItem voltaSub = null!;
            public JumpDirectiveKind currentJump;
            public MenuItem jumpSub = null!;
            public ToCodaDirectiveKind currentToCoda;
            public MenuItem toCodaSub = null!;
            public SectionMarkKind currentSectionMark;
            public MenuItem sectionMarkSub = null!;
        }

        /// <summary>
        /// The pass count travels as text in Tag, and OnMarkerRepeatEnd reads it back from there.
        /// </summary>
        private void AddRepeatEndMenuItem(string headerKey, int passes, bool isChecked, MarkerPopupContext ctx)
        {
            var item = new MenuItem
            {
                Header = Strings.Get(headerKey),
                Tag = passes.ToString(),
                IsCheckable = true,
                IsChecked = isChecked,
            };
            item.Click += OnMarkerRepeatEnd;
            ctx.repeatEnd.Items.Add(item);
        }

        private void AddVoltaMenuItem(string header, int value, MarkerPopupContext ctx)
        {
            var item = new MenuItem
            {
                Header = header,
                Tag = value.ToString(),
                IsCheckable = true,
                IsChecked = value == 0 ? ctx.currentVoltaSet.Count == 0 : ctx.currentVoltaSet.Contains(value),
            };
            item.Click += OnMarkerVolta;
            ctx.voltaSub.Items.Add(item);
        }

        private void AddJumpMenuItem(string headerKey, JumpDirectiveKind kind, MarkerPopupContext ctx)
        {
            // Tag holds the enum member name, so renaming a JumpDirectiveKind member changes what
            // the click handler receives.
            var item = new MenuItem
            {
                Header = Strings.Get(headerKey),
                Tag = kind.ToString(),
                IsCheckable = true,
                IsChecked = (ctx.currentJump == kind),
            };
            item.Click += OnMarkerJump;
            ctx.jumpSub.Items.Add(item);
        }

        /// <summary>Adds one to-coda entry; "None" reads as the empty set, the others are checked when their flag is set.</summary>
        private void AddToCodaMenuItem(string headerKey, ToCodaDirectiveKind kind, MarkerPopupContext ctx)
        {
            // None is tested by equality because HasFlag(None) is always true. For example, a
            // current value of A|B checks both the A and B entries and leaves None unchecked.
            bool isChecked = kind == ToCodaDirectiveKind.None
                ? ctx.currentToCoda == ToCodaDirectiveKind.None
                : ctx.currentToCoda.HasFlag(kind);
            var item = new MenuItem
            {
                Header = Strings.Get(headerKey),
                Tag = kind.ToString(),
                IsCheckable = true,
                IsChecked = isChecked,
            };
            item.Click += OnMarkerToCoda;
            ctx.toCodaSub.Items.Add(item);
        }

        /// <summary>Adds one section-mark entry, appending the kind's glyph suffix to the header when it has one.</summary>
        private void AddSectionMarkMenuItem(string headerKey, SectionMarkKind kind, MarkerPopupContext ctx)
        {
            string header = Strings.Get(headerKey);
            (string? glyph, int repeat) = SectionMarkGlyph(kind);
            // Only kinds with a positive repeat get a composed header. The glyph is assumed
            // non-null whenever the repeat is positive.
            object display = repeat > 0
                ? BuildSectionMarkHeader(header, glyph!, repeat)
                : header;
            var item = new MenuItem
            {
                Header = display,
                Tag = kind.ToString(),
                IsCheckable = true,
                IsChecked = ctx.currentSectionMark == kind,
            };
            item.Click += OnMarkerSectionMark;
            ctx.sectionMarkSub.Items.Add(item);
        }

        // ---------- Left/right finger sub-menu builders ----------

        private sealed class FingerSubMenuCtx
        {
            public MainWindow sender = null!;
            public MenuItem sub = null!;
        }

        private void AddLeftFingerItem(string header, string tag, FingerSubMenuCtx ctx)
        {
            // Finger items are not checkable, unlike the marker items. The Tag alone tells the
            // handler which finger was chosen.
            var item = new MenuItem { Header = header, Tag = tag };
            item.Click += OnSetLeftFinger;
            ctx.sub.Items.Add(item);
        }

        private void AddRightFingerItem(string header, string tag, FingerSubMenuCtx ctx)
        {
            var item = new MenuItem { Header = header, Tag = tag };
            item.Click += OnSetRightFinger;
            ctx.sub.Items.Add(item);
        }

        /// <summary>
        /// Appends the section mark's glyph suffix to a menu item's existing text header;
        /// kinds without a suffix leave the header unchanged.
        /// </summary>
        internal static void ApplySectionMarkGlyph(MenuItem mi, SectionMarkKind kind)
        {
            (string? glyph, int repeat) = SectionMarkGlyph(kind);
            // A repeat of 0 means the kind has no glyph suffix, so the header is left as it is.
            if (repeat == 0)
            {
                return;
            }
            // A Header that is not a string has already been composed, so it keeps its text.
            if (mi.Header is not string header)
            {
                return;
            }
            mi.Header = BuildSectionMarkHeader(header, glyph!, repeat);
        }
    }
}
