/*
 * Three bend shapes; UpHold is zero and so is the default.
 */
namespace GuitarTabBuilder.Core.Models;

public enum BendShape
{
    UpHold,
    UpRelease,
    PreBendRelease
}
