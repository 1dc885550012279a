/*
 * Value-equal record carrying a grace note's fret, on-beat flag and transition.
 */
using System.Windows;

namespace GuitarTabBuilder.App.Dialogs;

public sealed record GraceNoteSetting(int Fret, bool OnBeat, GuitarTabBuilder.Core.Models.GraceTransition Transition);
