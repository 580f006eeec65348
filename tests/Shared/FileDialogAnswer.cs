// Answers the next file dialog a window test opens, as a user who types the file's path and presses OK.
internal static class FileDialogAnswer
{
    /// <summary>Answers the next file dialog with <paramref name="path"/>.</summary>
    public static void Next(string path, Form owner)
    {
        // Mono's dialog starts in the folder it remembers, or on a Desktop folder that may not exist: start it in the answer's folder.
        typeof(Form).Assembly.GetType("System.Windows.Forms.MWFConfig")!.GetMethod("SetValue")!.Invoke(null, ["FileDialog", "LastFolder", Path.GetDirectoryName(path)]);
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(form => form != owner && form.Visible && form.AcceptButton is not null) is not { } dialog) return;
            timer.Dispose();
            Flatten(dialog).OfType<ComboBox>().First(box => box.GetType() == typeof(ComboBox) && box.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            ((Button)dialog.AcceptButton!).PerformClick();
        };
        timer.Start();
    }

    static IEnumerable<Control> Flatten(Control control) => control.Controls.Cast<Control>().SelectMany(c => Flatten(c).Prepend(c));
}
