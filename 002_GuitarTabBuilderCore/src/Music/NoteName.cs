/*
 * Twelve pitch names spelled with sharps only, numbered 0 (C) to 11 (B).
 */
using GuitarTabBuilder.Core.Models;

namespace GuitarTabBuilder.Core.Music;

public enum NoteName
{
    C, CSharp, D, DSharp, E, F, FSharp, G, GSharp, A, ASharp, B
}
