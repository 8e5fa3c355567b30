/*
 * Gives the assembly version as major.minor.build, or 0.0.0 when absent.
 */
using System.Reflection;

namespace Daldatra.WinUI;

/// <summary>Assembly version.</summary>
public static class AppVersion
{
    public static string Value =>
        typeof(AppVersion).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
