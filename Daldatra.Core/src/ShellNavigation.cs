/*
 * Lists the shell's four sections in display order and tracks which one is selected, so each
 * navigation button can show a leading marker only while its section is active.
 */
using System.Collections.Generic;

namespace Daldatra.Core
{
    /// <summary>The shell's content areas; Dashboard is the default.</summary>
    public enum ShellSection
    {
        Dashboard,
        Drawer,
        Pos,
        Settings,
    }

    /// <summary>Pure catalogue of the shell's section switcher.</summary>
    public sealed record ShellNavItem(ShellSection Section, string Label);

    public static class ShellNavigation
    {
        /// <summary>Leading marker of a navigation button: the active section announces itself
        /// with a glyph; the rest are blank.</summary>
        public static string Marker(bool active) => active ? "▸" : string.Empty;

        /// <summary>
        /// The array order is the order the buttons appear in, and the labels are fixed display
        /// text.
        /// </summary>
        public static IReadOnlyList<ShellNavItem> Items { get; } = new[]
        {
            new ShellNavItem(ShellSection.Dashboard, "Shift"),
            new ShellNavItem(ShellSection.Drawer, "Kas"),
            new ShellNavItem(ShellSection.Pos, "POS"),
            new ShellNavItem(ShellSection.Settings, "Pengaturan")
        };
    }

    /// <summary>The shell's selected section.</summary>
    public sealed class ShellNavigationState
    {
        /// <summary>
        /// Holds ShellSection's default value until Select is first called.
        /// </summary>
        public ShellSection Active { get; private set; }

        public void Select(ShellSection section) => Active = section;

        public bool IsActive(ShellSection section) => Active == section;

        public string MarkerFor(ShellSection section) => ShellNavigation.Marker(IsActive(section));
    }
}
