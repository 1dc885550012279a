/*
 * Let-ring kinds; migration maps an older boolean true to AcrossMeasures.
 */
namespace GuitarTabBuilder.Core.Models;

public enum LetRingKind
{
    None,
    WithinMeasure,
    AcrossMeasures
}
