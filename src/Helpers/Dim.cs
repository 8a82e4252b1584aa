/*
 * Shared layout constants: one corner radius and four spacing sizes, descending in steps of 8.
 */
namespace TorleVex.Helpers;

public static class Dim
{
    public const double RadiusM = 10.0;

    public const double SpacingXL = 32.0;
    public const double SpacingL = 24.0;
    public const double SpacingM = 16.0;
    public const double SpacingS = 8.0;
}
