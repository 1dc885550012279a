/*
 * Maps each dynamics level to its lowercase Latin abbreviation, falling back to "mf" for any value
 * outside the six listed cases.
 */
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.Core.Models;

public static class DynamicsKindExtensions
{
    public static string ToLatinLabel(this DynamicsKind kind) => kind switch
    {
        DynamicsKind.Pp => "pp",
        DynamicsKind.P => "p",
        DynamicsKind.Mp => "mp",
        DynamicsKind.Mf => "mf",
        DynamicsKind.F => "f",
        DynamicsKind.Ff => "ff",
        _ => "mf",
    };
}
