/*
 * Prepares process-wide WinForms state for terminal rendering. Prepare sets DPI-unaware mode and
 * runs an optional caller callback. NormalizeFonts then writes one default font into the private
 * static default-font fields of Application, Control and ToolStripManager. The gate keeps
 * concurrent Prepare calls from interleaving, and IsPrepared becomes true only after normalization
 * completes.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Windows.Forms;

namespace TextForms.Interop;

[UnconditionalSuppressMessage("ReflectionAnalysis", "IL2075:Trimming",
    Justification = "Application.s_defaultFont and Control.s_defaultFont are private static fields that " +
        "exist in every .NET runtime; a missing field fails at startup.")]
internal static class TerminalEnvironment
{
    private const string DesignFontFamily = "Segoe UI";
    private const float DesignFontSize = 9F;
    private static readonly object s_gate = new();

    /// <summary>Gets a value indicating whether the terminal font environment has been prepared.</summary>
    public static bool IsPrepared { get; private set; }

    /// <summary>
    /// The callback runs after the DPI mode is set and before normalization, so a non-system font
    /// it leaves in Application's default field is kept; if it throws, IsPrepared stays unchanged.
    /// </summary>
    public static void Prepare(Action? configure)
    {
        lock (s_gate)
        {
            Application.SetHighDpiMode(HighDpiMode.DpiUnaware);
            configure?.Invoke();
            NormalizeFonts();
            IsPrepared = true;
        }
    }

    internal static void NormalizeFonts()
    {
        var appDefaultField = Field(typeof(Application), "s_defaultFont");
        var appScaledField = Field(typeof(Application), "s_defaultFontScaled");
        var controlDefaultField = Field(typeof(Control), "s_defaultFont");
        var toolStripDefaultField = Field(typeof(ToolStripManager), "s_defaultFont");

        // Example: when Application's field holds null or a system font, all three default fields
        // receive a new 9-point Segoe UI font; otherwise they all share the existing font.
        var current = appDefaultField.GetValue(null) as Font;
        var defaultFont = current is not null && !current.IsSystemFont
            ? current
            : new Font(DesignFontFamily, DesignFontSize);

        appDefaultField.SetValue(null, defaultFont);
        // The scaled copy is cleared so that no scaled variant remains beside the chosen default.
        appScaledField.SetValue(null, null);
        controlDefaultField.SetValue(null, defaultFont);
        toolStripDefaultField.SetValue(null, defaultFont);
    }

    /// <summary>
    /// A missing field throws PlatformNotSupportedException naming the field and the WinForms
    /// version, which stops Prepare before IsPrepared is set.
    /// </summary>
    [UnconditionalSuppressMessage("ReflectionAnalysis", "IL2026:RequiresUnreferencedCode",
        Justification = "WinForms private static font fields exist in every .NET runtime; a missing field fails at startup.")]
    [UnconditionalSuppressMessage("ReflectionAnalysis", "IL2075:Trimming",
        Justification = "WinForms private static font fields exist in every .NET runtime; a missing field fails at startup.")]
    private static FieldInfo Field(Type type, string name) =>
        type.GetField(name, BindingFlags.Static | BindingFlags.NonPublic) ??
        throw new PlatformNotSupportedException(
            $"This version of Windows Forms ({typeof(Control).Assembly.GetName().Version}) is not supported by " +
            $"TextForms: the default font field '{type.Name}.{name}' was not found.");
}
