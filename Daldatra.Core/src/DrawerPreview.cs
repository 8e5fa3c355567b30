/*
 * Holds the drawer preview figures and a wrapper whose Preview may be null.
 */
namespace Daldatra.Core;

public sealed record DrawerPreview(
    decimal OpeningAmount, decimal ExpectedCash, decimal ExpectedNonCash,
    decimal ExpectedTotal, string DrawerStatus );

public sealed class DrawerPreviewResponse
{
    public DrawerPreview? Preview { get; set; }
}
