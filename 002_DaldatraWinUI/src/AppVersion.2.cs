/*
 * Holds the version number the settings screen shows after "DALDATRA POS".
 */
namespace Daldatra.WinUI;

public static class AppVersion
{
    public const string Value = "1.0.19";
}
