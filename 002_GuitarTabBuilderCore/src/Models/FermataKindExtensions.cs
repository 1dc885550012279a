/*
 * Ranks fermata kinds for comparison: VeryLong 4, Long 3, Normal 2, Short 1, and any other value
 * 0.
 */
namespace GuitarTabBuilder.Core.Models;

public static class FermataKindExtensions
{
    public static int Precedence(this FermataKind kind) => kind switch
    {
        FermataKind.VeryLong => 4,
        FermataKind.Long     => 3,
        FermataKind.Normal   => 2,
        FermataKind.Short    => 1,
        _                    => 0,
    };
}
