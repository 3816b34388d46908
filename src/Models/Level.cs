/*
 * Severity levels for report rows, plus a Header marker for subheadings.
 */
namespace PelleRia.Models;

public enum Level
{
    Info = 0,
    Good = 1,
    Warn = 2,
    Bad = 3,
    Header = 4,
}
