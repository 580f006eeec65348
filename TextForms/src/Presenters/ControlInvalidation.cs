namespace TextForms.Presenters;

using System.Runtime.CompilerServices;
using System.Windows.Forms;

/// <summary>
/// Keeps a revision counter per control: <see cref="Touch"/> increments it and <see cref="Version"/> reads it.
/// </summary>
internal static class ControlInvalidation
{
    private sealed class Revision { public int Value; }
    private static readonly ConditionalWeakTable<Control, Revision> revisions = new();

    internal static void Touch(Control control) => revisions.GetOrCreateValue(control).Value++;
    internal static int Version(Control control) => revisions.GetOrCreateValue(control).Value;
}
