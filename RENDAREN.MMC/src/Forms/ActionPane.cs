using System.ComponentModel;

using RENDAREN.MMC.Theming;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;

namespace RENDAREN.MMC.Forms;

/// <summary>
/// Die Aktionsleiste der Konsole: eine Titelzeile und darunter die skalierbare Liste der Abschnitte,
/// jeweils mit fetter Überschrift und den Befehlen darunter. Trennlinien stehen zwischen den Gruppen;
/// Einträge erscheinen beim Überfahren mit der Maus unterstrichen und werden per Klick ausgeführt.
/// Eine Eintragszeile mit Untermenü (<c>▸</c>) klappt die Untermenüeinträge unterhalb der Zeile auf.
/// </summary>
public partial class ActionPane : UserControl, IPaletteAware
{
    public ActionPane()
    {
        InitializeComponent();
        ApplyPalette(AppTheme.SuitePalette);
    }

    /// <summary>Übernimmt die Farben der Palette und baut vorhandene Abschnitte neu auf.</summary>
    public void ApplyPalette(ThemePalette palette)
    {
        SectionHeaderBackColor = palette.Header;
        SectionHeaderForeColor = palette.Text;
        EntryForeColor = palette.Accent;
        EntryDisabledForeColor = palette.Muted;
        SeparatorColor = palette.Border;
        BackColor = palette.Surface;
        _titleLabel.BackColor = palette.Header;
        _titleLabel.ForeColor = palette.Text;
        _entriesPanel.BackColor = palette.Surface;
        if (_sections.Count > 0)
        {
            Render();
        }

        Invalidate(true);
    }

    public event EventHandler? ActionInvoked;  // Ein Eintrag wurde per Klick ausgeführt.

    [Category("Aktionsbereich"), Description("Text der Titelzeile.")]
    [DefaultValue("Aktionen")]
    public string Title { get => _titleLabel.Text; set => _titleLabel.Text = value; }

    [Category("Aktionsbereich"), Description("Hintergrundfarbe der Abschnittsüberschriften (Knoten, Auswahl).")]
    public Color SectionHeaderBackColor { get; set; } = AppTheme.HeaderBack;

    [Category("Aktionsbereich"), Description("Textfarbe der Abschnittsüberschriften.")]
    public Color SectionHeaderForeColor { get; set; } = AppTheme.ControlText;

    [Category("Aktionsbereich"), Description("Schrift der Abschnittsüberschriften; ohne Angabe die fette Schrift des Controls.")]
    [DefaultValue(null)]
    public Font? SectionHeaderFont { get; set; }

    [Category("Aktionsbereich"), Description("Höhe einer Abschnittsüberschrift in Pixeln.")]
    [DefaultValue(24)]
    public int SectionHeaderHeight { get; set; } = 24;

    [Category("Aktionsbereich"), Description("Textfarbe eines ausführbaren Eintrags.")]
    public Color EntryForeColor { get; set; } = AppTheme.HotTrack;

    [Category("Aktionsbereich"), Description("Textfarbe eines deaktivierten Eintrags.")]
    public Color EntryDisabledForeColor { get; set; } = AppTheme.GrayText;

    [Category("Aktionsbereich"), Description("Höhe eines Eintrags in Pixeln.")]
    [DefaultValue(22)]
    public int EntryHeight { get; set; } = 22;

    [Category("Aktionsbereich"), Description("Einzug der Einträge unter ihrer Überschrift in Pixeln.")]
    [DefaultValue(22)]
    public int EntryIndent { get; set; } = 22;

    [Category("Aktionsbereich"), Description("Einträge beim Überfahren mit der Maus unterstreichen.")]
    [DefaultValue(true)]
    public bool UnderlineOnHover { get; set; } = true;

    [Category("Aktionsbereich"), Description("Farbe der Trennlinie zwischen Eintragsgruppen.")]
    public Color SeparatorColor { get; set; } = AppTheme.Separator;

    private bool ShouldSerializeSectionHeaderBackColor() => SectionHeaderBackColor != AppTheme.HeaderBack;
    private void ResetSectionHeaderBackColor() => SectionHeaderBackColor = AppTheme.HeaderBack;
    private bool ShouldSerializeSectionHeaderForeColor() => SectionHeaderForeColor != AppTheme.ControlText;
    private void ResetSectionHeaderForeColor() => SectionHeaderForeColor = AppTheme.ControlText;
    private bool ShouldSerializeEntryForeColor() => EntryForeColor != AppTheme.HotTrack;
    private void ResetEntryForeColor() => EntryForeColor = AppTheme.HotTrack;
    private bool ShouldSerializeEntryDisabledForeColor() => EntryDisabledForeColor != AppTheme.GrayText;
    private void ResetEntryDisabledForeColor() => EntryDisabledForeColor = AppTheme.GrayText;
    private bool ShouldSerializeSeparatorColor() => SeparatorColor != AppTheme.Separator;
    private void ResetSeparatorColor() => SeparatorColor = AppTheme.Separator;

    /// <summary>
    /// Setzt die angezeigten Abschnitte und baut die Liste neu auf; eine leere Liste leert den Bereich.
    /// </summary>
    internal void SetSections(IReadOnlyList<ActionPaneSection> sections)
    {
        _sections = sections;
        Render();
    }

    private IReadOnlyList<ActionPaneSection> _sections = [];

    /// <summary>Baut die Liste aus den Abschnitten neu auf; Abschnitte ohne Einträge entfallen samt Überschrift.</summary>
    private void Render()
    {
        _entriesPanel.SuspendLayout();
        try
        {
            foreach (Control control in _entriesPanel.Controls.Cast<Control>().ToList())
            {
                _entriesPanel.Controls.Remove(control);
                control.Dispose();
            }

            List<Control> rows = [];
            foreach (ActionPaneSection section in _sections)
            {
                List<Control> entries = CreateEntries(section.Items);
                if (entries.Count != 0)
                {
                    rows.Add(CreateHeader(section.Title));
                    rows.AddRange(entries);
                }
            }

            // Oben angedockte Controls stapeln sich entgegen der Reihenfolge des Hinzufügens.
            for (int index = rows.Count - 1; index >= 0; index--)
            {
                rows[index].Dock = DockStyle.Top;
                _entriesPanel.Controls.Add(rows[index]);
            }
        }
        finally
        {
            _entriesPanel.ResumeLayout();
        }
    }

    /// <summary>Rechnet einen logischen Wert in die am Bereich eingestellten Geräteeinheiten um.</summary>
    private int P(int logical) => this.LogicalToDeviceUnits(logical);

    /// <summary>Zeilenhöhe: die Angabe (logische Größen), nie weniger als die Schrift samt Linienabstand verlangt.</summary>
    private int RowHeight(int logical, Font font) => Math.Max(P(logical), font.Height + P(6));

    /// <summary>Abschnittsüberschrift: fett, in den Farben der Abschnittsüberschriften.</summary>
    private Control CreateHeader(string text)
    {
        Font? boldFont = SectionHeaderFont is null ? new Font(Font, FontStyle.Bold) : null;
        var header = new Label
        {
            Text = text,
            AutoSize = false,
            Height = RowHeight(SectionHeaderHeight, SectionHeaderFont ?? Font),
            Padding = new Padding(P(6), 0, P(4), 0),
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
            Font = SectionHeaderFont ?? boldFont!,
            BackColor = SectionHeaderBackColor,
            ForeColor = SectionHeaderForeColor
        };
        if (boldFont is not null)
        {
            header.Disposed += (_, _) => boldFont.Dispose();
        }

        return header;
    }

    /// <summary>Wandelt die Befehle einer Gruppe in Einträge; Trennlinien schließen Gruppen ab.</summary>
    private List<Control> CreateEntries(IEnumerable<ToolStripItem> items)
    {
        List<Control> controls = [];
        bool atGroupBoundary = true;  // kein aufeinanderfolgender Trenner
        foreach (ToolStripItem item in items)
        {
            if (item is ToolStripSeparator)
            {
                if (!atGroupBoundary)  // keine Trennlinie direkt am Anfang.
                {
                    controls.Add(new Panel
                    {
                        Height = P(9),
                        Padding = new Padding(P(EntryIndent), P(4), P(8), P(4)),
                        Tag = "separator",
                        Controls = { new Panel { Dock = DockStyle.Fill, BackColor = SeparatorColor } }
                    });
                    atGroupBoundary = true;
                }

                continue;
            }

            if (item is not ToolStripMenuItem menuItem ||
                string.IsNullOrWhiteSpace(menuItem.Text) ||
                !menuItem.Available && (menuItem.Owner?.Visible ?? false))  // ein nicht erreichter Eintrag
            {
                continue;
            }

            controls.Add(CreateEntry(menuItem));
            atGroupBoundary = false;
        }

        // Am Schluss bleibt kein verwaister Trenner.
        while (controls.Count > 0 && Equals(controls[^1].Tag, "separator"))
        {
            controls.RemoveAt(controls.Count - 1);
        }

        return controls;
    }

    /// <summary>Ausführbarer Eintrag: unterstrichen bei Überfahren, mit Häkchen für gesetzte Befehle, mit Untermenü-Zeiger.</summary>
    private Control CreateEntry(ToolStripMenuItem menuItem)
    {
        // Das Untermenü klappt unter der Zeile auf, statt sich seitlich am Bereichsfenster zu verstecken.
        bool hasSubmenu = menuItem.HasDropDownItems;
        string entryText = (menuItem.Checked ? "✓ " : string.Empty)
            + (menuItem.Text?.Replace("&", string.Empty) ?? string.Empty)
            + (hasSubmenu ? "  ▸" : string.Empty);

        // Einzug: der Zeilentext beginnt EntryIndent logische px rechts (Padding am Label).
        var row = new Label
        {
            Text = entryText,
            AutoSize = false,
            Height = RowHeight(EntryHeight, Font),
            Padding = new Padding(P(EntryIndent), 0, P(4), 0),
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
            ForeColor = menuItem.Enabled ? EntryForeColor : EntryDisabledForeColor,
            Cursor = menuItem.Enabled ? Cursors.Hand : Cursors.Default
        };

        if (!menuItem.Enabled)
        {
            return row;
        }

        if (UnderlineOnHover)
        {
            var underlined = new Font(Font, FontStyle.Underline);
            row.MouseEnter += (_, _) => row.Font = underlined;
            row.MouseLeave += (_, _) => row.Font = Font;
            row.Disposed += (_, _) => underlined.Dispose();
        }

        row.Click += (_, _) =>
        {
            if (hasSubmenu)
            {
                ShowSubmenu(menuItem, row);
                return;
            }

            menuItem.PerformClick();
            ActionInvoked?.Invoke(this, EventArgs.Empty);
        };

        return row;
    }

    // ----------------------------------------------------------------- Aufklappen des Untermenüs
    // Das Drop-down wird vom Eintrag entliehen (OwnerItem), beim Schließen bekommt es seinen
    // Besitzer zurück. Schließt es durch Auswahl eines Eintrags, wird ActionInvoked ausgelöst.
    private void ShowSubmenu(ToolStripMenuItem menuItem, Control row)
    {
        ToolStripDropDown dropDown = menuItem.DropDown;
        ToolStripItem? ownerItem = dropDown.OwnerItem;
        dropDown.OwnerItem = null;  // das Drop-down darf währenddessen keinen Eintrag besitzen
        ToolStripDropDownClosedEventHandler? onClosed = null;
        onClosed = (_, e) =>
        {
            dropDown.Closed -= onClosed;
            dropDown.OwnerItem = ownerItem;
            if (e.CloseReason == ToolStripDropDownCloseReason.ItemClicked)
            {
                ActionInvoked?.Invoke(this, EventArgs.Empty);
            }
        };
        dropDown.Closed += onClosed;
        dropDown.Show(row, new Point(P(EntryIndent), row.Height));
    }
}
