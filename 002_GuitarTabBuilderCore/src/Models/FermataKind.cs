/*
 * Fermata kinds; migration maps an older boolean true to Normal.
 */
namespace GuitarTabBuilder.Core.Models;

public enum FermataKind
{
    None,
    Normal,
    Short,
    Long,
    VeryLong
}
