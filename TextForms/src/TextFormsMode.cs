namespace TextForms;

public enum TextFormsMode
{
    /// <summary>Use Terminal when stdout is redirected; otherwise Native.</summary>
    Auto,

    /// <summary>Show the ordinary WinForms window on the desktop console.</summary>
    Native,

    /// <summary>Render every form into the enclosing terminal / multiplexer pane.</summary>
    Terminal,
}
