/*
 * Navigation entry linking a label and icon to a page type, optionally badged.
 */
namespace RalbeTec.Models;

public sealed record NavItem(string Label, string Icon, Type TargetPage, string? Badge = null);
