/*
 * Shows a hosted ActiveX control's public properties in a PropertyGrid, bound only at Load, so
 * edits act on the control itself. If the control implements ISpecifyPropertyPages and reports at
 * least one page, an extra button opens the control's own pages through OleCreatePropertyFrame,
 * and the grid is refreshed afterwards. Each GetPages call returns a CoTaskMem array that the
 * caller must free, so both the probe and the display path release it. All layout is built in
 * code, and theming is applied at Load.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

using RENDAREN.MMC.Hosting;
using RENDAREN.MMC.Native;
using RENDAREN.MMC.Theming;
using RENDAREN.UI.WinForms;

namespace RENDAREN.MMC.Forms;

/// <summary>
/// Die Eigenschaftenseite eines eingebetteten ActiveX-Steuerelements: zeigt die öffentlichen
/// Eigenschaften des Steuerelements im Eigenschaftsraster; Änderungen wirken sofort am Steuerelement.
/// Bietet das Steuerelement eigene Eigenschaftenseiten an, lassen sie sich zusätzlich öffnen.
/// </summary>
internal sealed class ActiveXPropertiesDialog : RendarenDialog
{
    private readonly PropertyGrid _grid = new() { Dock = DockStyle.Fill, PropertySort = PropertySort.Categorized, ToolbarVisible = true };
    private readonly object _control;

    // ---------------------------------------------------- Eigenschaftenseiten des Steuerelements

    [DllImport("oleaut32.dll", CharSet = CharSet.Unicode)]
    private static extern int OleCreatePropertyFrame(
        nint hwndOwner, uint x, uint y, string lpszCaption, uint cObjects,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.IUnknown)] object[] ppUnk,
        uint cPages, nint pPageClsID, uint lcid, uint dwReserved, nint pvReserved);

    /// <summary>
    /// Native counted GUID array: the number of page CLSIDs and a pointer to the first one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CAUUID
    {
        public uint cElems;
        public nint pElems;
    }

    /// <summary>
    /// The `is` test against this COM interface queries the runtime object for it, so a control
    /// without pages simply fails the test.
    /// </summary>
    [ComImport]
    [Guid("B196B28B-BAB4-101A-B69C-00AA00341D07")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISpecifyPropertyPages
    {
        [PreserveSig]
        int GetPages(out CAUUID pPages);
    }

    /// <summary>True, wenn das Control eigene Eigenschaftenseiten zeigt (ISpecifyPropertyPages).</summary>
    private static bool HasPropertyPages(object control)
    {
        // The query or GetPages can throw COMException or InvalidCastException; the catch below
        // treats either as "no pages".
        try
        {
            // A negative HRESULT from GetPages counts as failure.
            if (control is not ISpecifyPropertyPages pages || pages.GetPages(out CAUUID caGUID) < 0)
            {
                return false;
            }

            // Only the count is needed here, but the array is still the caller's to free.
            if (caGUID.pElems != nint.Zero)
            {
                Marshal.FreeCoTaskMem(caGUID.pElems);
            }

            // An empty page list hides the button, the same as a failure.
            return caGUID.cElems != 0;
        }
        catch (Exception exception) when (exception is COMException or InvalidCastException)
        {
            return false;
        }
    }

    /// <summary>Zeigt die Eigenschaftenseiten des Steuerelements (OleCreatePropertyFrame).</summary>
    private void ShowPropertyPages(string name)
    {
        // The pages are fetched again because the probe freed its list; on failure it returns
        // silently and the grid is not refreshed.
        if (!OperatingSystem.IsWindows() || _control is not ISpecifyPropertyPages pages || pages.GetPages(out CAUUID caGUID) < 0)
        {
            return;
        }

        try
        {
            // Owned by this dialog, for the single control, with the page CLSIDs and the current
            // UI culture; the HRESULT is only traced and not acted on.
            int result = OleCreatePropertyFrame(
                Handle, 0, 0, name, 1, new object[] { _control }, caGUID.cElems, caGUID.pElems,
                (uint)Thread.CurrentThread.CurrentUICulture.LCID, 0, nint.Zero);
            SnapInDiagnostics.Trace($"ActiveXPropertiesDialog: OleCreatePropertyFrame('{name}', {caGUID.cElems} page(s)) = 0x{result:X8}");
        }
        finally
        {
            // Freed in finally, so the array is released even if the frame call throws.
            if (caGUID.pElems != nint.Zero)
            {
                Marshal.FreeCoTaskMem(caGUID.pElems);
            }
        }

        // Pages may have changed properties behind the grid's back, so its displayed values are
        // reread.
        _grid.Refresh();  // Änderungen der Seiten erscheinen im Raster
    }

    /// <summary>Der Eigenschaftendialog zum Steuerelement <paramref name="control"/>.</summary>
    public ActiveXPropertiesDialog(string name, object control)
    {
        _control = control;

        Font = new System.Drawing.Font("Segoe UI", 9F);
        Text = string.Format(Strings.ActiveXPropertiesDialog_PropertiesOf, name);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(520, 600);
        this.MinimumSize = new Size(380, 360);

        var intro = new Panel
        {
            Dock = DockStyle.Top,
            Height = 58,
            BackColor = AppTheme.Window,
            Padding = new Padding(16, 10, 16, 8)
        };
        intro.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            ForeColor = AppTheme.GrayText,
            Text = Strings.ActiveXPropertiesDialog_ChangesTakeEffectImmediatelyAndAreSavedWithTheConsole
        });
        intro.Controls.Add(new Label
        {
            Dock = DockStyle.Top,
            Height = 22,
            Font = new System.Drawing.Font(Font, FontStyle.Bold),
            Text = name,
            AutoEllipsis = true
        });

        var ok = new RendarenButton { Text = Strings.ActiveXPropertiesDialog_Ok, DialogResult = DialogResult.OK, AutoSize = true, MinimumSize = new Size(96, 28) };
        var cancel = new RendarenButton { Text = Strings.ActiveXPropertiesDialog_Cancel, DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new Size(96, 28) };
        AcceptButton = ok;
        CancelButton = cancel;

        // Column 0 holds the optional property-pages button, column 1 is a 100 % filler that
        // pushes OK and Cancel into columns 2 and 3 at the right.
        var buttonRow = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            ColumnCount = 4,
            Padding = new Padding(12, 8, 12, 12)
        };
        buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));  // ggf. „Eigenschaftenseiten …"
        buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // Probed once at construction; a control that gains pages later gets no button.
        if (HasPropertyPages(control))
        {
            var propertyPagesButton = new RendarenButton { Text = Strings.ActiveXPropertiesDialog_PropertyPages, AutoSize = true, MinimumSize = new Size(96, 28) };
            propertyPagesButton.Click += (_, _) => ShowPropertyPages(name);
            buttonRow.Controls.Add(propertyPagesButton, 0, 0);
        }
        buttonRow.Controls.Add(ok, 2, 0);
        buttonRow.Controls.Add(cancel, 3, 0);

        var gridHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 8, 12, 0) };
        gridHost.Controls.Add(_grid);
        // Docking resolves from the last-added control outward: buttonRow takes the bottom edge,
        // then its separator, intro takes the top, then its separator, and the Fill host gets the
        // rest.
        Controls.Add(gridHost);
        Controls.Add(new Label { Dock = DockStyle.Top, Height = 1, BackColor = AppTheme.Separator });
        Controls.Add(intro);
        Controls.Add(new Label { Dock = DockStyle.Bottom, Height = 1, BackColor = AppTheme.Separator });
        Controls.Add(buttonRow);

        // Runs at Load so the theme reaches every control built above.
        Load += (_, _) => AppTheme.Apply(this);

        Load += (_, _) =>
        {
            try
            {
                // Reading the control's properties can throw; any exception except
                // OutOfMemoryException is logged and the grid is disabled, while OK and Cancel
                // keep working.
                _grid.SelectedObject = control;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                Native.Diagnostics.Log($"Property grid for '{name}' failed: {exception}");
                _grid.Enabled = false;
            }
        };
    }
}
