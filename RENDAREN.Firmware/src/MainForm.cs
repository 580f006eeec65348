/*
 * Shows a captured firmware setup snapshot for browsing: a toolbar to open or reload a file, a row
 * of counts, a tree of form sets and forms, a grid of the selected form's questions and a
 * formatted detail view of the selected question. Control flows through event handlers.
 * LoadSnapshot fills the counts and calls PopulateNavigation, whose selection raises AfterSelect.
 * RefreshQuestions then fills the grid and selects its first row, and the grid's SelectionChanged
 * rebuilds the details. The first load waits for Shown, so the splitter sizes are set from the
 * real window size.
 */
using System.Globalization;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;

namespace RENDAREN.Firmware;

internal sealed class MainForm : RendarenStandaloneForm
{
    private readonly string _initialSource;
    private readonly TreeView _navigation;
    private readonly DataGridView _questions;
    private readonly RichTextBox _details;
    private readonly ToolStripButton _showHidden;
    private readonly ToolStripLabel _sourceLabel;
    private readonly StatusStrip _status;
    private readonly ToolStripStatusLabel _statusText;
    private readonly Label _packageValue;
    private readonly Label _formSetValue;
    private readonly Label _valueBlockValue;
    private readonly Label _efiVariableValue;
    /// <summary>
    /// Fonts used in the detail view, cached by size and style so that rebuilding the details does
    /// not create new fonts each time; they are disposed together with the detail box.
    /// </summary>
    private readonly Dictionary<(float Size, FontStyle Style), Font> _detailFonts = new();

    private ThemePalette _palette = ThemeResolver.LoadActive();
    /// <summary>
    /// Stays null until a load succeeds; ReloadSnapshot falls back to the open dialog while it is
    /// null.
    /// </summary>
    private SetupSnapshot? _snapshot;
    /// <summary>
    /// The form set and form whose questions the grid shows; RefreshQuestions treats either being
    /// null as nothing selected.
    /// </summary>
    private SetupFormSetView? _selectedFormSet;
    private RENDAREN.Firmware.Core.Hii.Setup.FirmwareSetupForm? _selectedForm;

    public MainForm(string initialSource)
    {
        _initialSource = initialSource;
        Text = Strings.MainForm_RendarenFirmwareSetup;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(1100, 700);
        Size = new Size(1460, 900);
        BackColor = _palette.Canvas;
        Font = new Font("Segoe UI", 9f);

        var toolbar = new ToolStrip
        {
            GripStyle = ToolStripGripStyle.Hidden,
            BackColor = _palette.Surface,
            Padding = new Padding(8, 4, 8, 4),
            ImageScalingSize = new Size(20, 20)
        };

        var openButton = new ToolStripButton(Strings.MainForm_OpenSnapshot);
        openButton.Click += (_, _) => OpenSnapshot();
        var reloadButton = new ToolStripButton(Strings.MainForm_Reload);
        reloadButton.Click += (_, _) => ReloadSnapshot();
        var showHidden = new ToolStripButton(Strings.MainForm_ShowSuppressed)
        {
            CheckOnClick = true,
            Alignment = ToolStripItemAlignment.Right
        };
        _showHidden = showHidden;
        // Toggling the button rebuilds the grid, because suppressed questions are filtered out
        // there rather than hidden.
        _showHidden.CheckedChanged += (_, _) => RefreshQuestions();

        ToolStripLabel sourceLabel = new(Strings.MainForm_NoSnapshotLoaded)
        {
            ForeColor = _palette.Muted,
            Margin = new Padding(16, 1, 0, 2)
        };
        _sourceLabel = sourceLabel;
        toolbar.Items.Add(openButton);
        toolbar.Items.Add(reloadButton);
        toolbar.Items.Add(new ToolStripSeparator());
        toolbar.Items.Add(_sourceLabel);
        toolbar.Items.Add(_showHidden);

        var overview = new Panel
        {
            Dock = DockStyle.Top,
            Height = 112,
            Padding = new Padding(18, 14, 18, 12),
            BackColor = _palette.Surface
        };
        var title = new Label
        {
            AutoSize = true,
            Text = Strings.MainForm_FirmwareSetupSnapshot,
            Font = new Font("Segoe UI Semibold", 18f),
            ForeColor = _palette.Text,
            Location = new Point(18, 12)
        };
        overview.Controls.Add(title);
        var subtitle = new Label
        {
            AutoSize = true,
            Text = Strings.MainForm_ReconstructedDirectlyFromHiiIfrPrebootConfigRoutingAndUefiRuntime,
            ForeColor = _palette.Muted,
            Location = new Point(21, 49)
        };
        overview.Controls.Add(subtitle);
        // Each call returns the value label, which LoadSnapshot later fills with the matching
        // count; the caption sits 38 pixels to its right.
        _packageValue = AddMetric(overview, Strings.MainForm_PackageLists, 20, 72);
        _formSetValue = AddMetric(overview, Strings.MainForm_SetupFormSets, 195, 72);
        _valueBlockValue = AddMetric(overview, Strings.MainForm_ValueBlocks, 390, 72);
        _efiVariableValue = AddMetric(overview, Strings.MainForm_IfrVariables, 570, 72);

        var mainSplit = new SplitContainer
        {
            Dock = DockStyle.Fill,
            FixedPanel = FixedPanel.Panel1,
            BackColor = _palette.Border
        };

        _navigation = new TreeView
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            BackColor = _palette.Surface,
            HideSelection = false,
            ShowLines = false,
            ShowPlusMinus = true,
            FullRowSelect = true,
            ItemHeight = 24,
            Font = new Font("Segoe UI", 9.5f)
        };
        _navigation.AfterSelect += NavigationAfterSelect;

        Label navHeader = new()
        {
            Dock = DockStyle.Top,
            Height = 36,
            Text = Strings.MainForm_SetupMenus,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI Semibold", 8.5f),
            ForeColor = _palette.Muted,
            BackColor = _palette.Header
        };

        // The fill control goes in before its top-docked header. Docking lays out later-added
        // controls first, so the header takes the top strip and the tree gets the rest.
        mainSplit.Panel1.Controls.Add(_navigation);
        mainSplit.Panel1.Controls.Add(navHeader);

        var contentSplit = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            BackColor = _palette.Border
        };

        _questions = new DataGridView
        {
            Dock = DockStyle.Fill,
            BackgroundColor = _palette.Surface,
            BorderStyle = BorderStyle.None,
            GridColor = _palette.Border,
            RowHeadersVisible = false,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoGenerateColumns = false,
            ReadOnly = true,
            EnableHeadersVisualStyles = false,
            ColumnHeadersHeight = 36,
            RowTemplate = { Height = 34 }
        };
        _questions.ColumnHeadersDefaultCellStyle.BackColor = _palette.Header;
        _questions.ColumnHeadersDefaultCellStyle.ForeColor = _palette.Text;
        _questions.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 8.5f);
        _questions.DefaultCellStyle.SelectionBackColor = _palette.Selection;
        _questions.DefaultCellStyle.SelectionForeColor = _palette.Text;
        _questions.DefaultCellStyle.ForeColor = _palette.Text;
        _questions.DefaultCellStyle.BackColor = _palette.Surface;
        _questions.DefaultCellStyle.Padding = new Padding(4, 0, 4, 0);
        // RefreshQuestions adds rows by position, so the column order here must match the order of
        // the values passed there.
        _questions.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Setting",
            HeaderText = Strings.MainForm_Setting,
            DataPropertyName = "Setting",
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            FillWeight = 220
        });
        _questions.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Current",
            HeaderText = Strings.MainForm_Current,
            DataPropertyName = "Current",
            Width = 190
        });
        _questions.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "State",
            HeaderText = Strings.MainForm_State,
            DataPropertyName = "State",
            Width = 115
        });
        _questions.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Source",
            HeaderText = Strings.MainForm_Source,
            DataPropertyName = "Source",
            Width = 115
        });
        _questions.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Id",
            HeaderText = Strings.MainForm_Id,
            DataPropertyName = "Id",
            Width = 82
        });
        _questions.SelectionChanged += (_, _) => RefreshDetails();

        // Named so that RefreshQuestions can find it again through its parent's Controls
        // collection.
        Label listHeader = new()
        {
            Dock = DockStyle.Top,
            Height = 42,
            Text = Strings.MainForm_SelectASetupMenu,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI Semibold", 11f),
            ForeColor = _palette.Text,
            BackColor = _palette.Surface,
            Name = "ListHeader"
        };

        contentSplit.Panel1.Controls.Add(_questions);
        contentSplit.Panel1.Controls.Add(listHeader);

        _details = new RichTextBox
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            ReadOnly = true,
            BackColor = _palette.Surface,
            ForeColor = _palette.Text,
            Font = new Font("Segoe UI", 9.5f),
            DetectUrls = false,
            Padding = new Padding(12)
        };
        // The cached detail fonts live exactly as long as the detail box.
        _details.Disposed += (_, _) => { foreach (Font font in _detailFonts.Values) font.Dispose(); };
        Label detailHeader = new()
        {
            Dock = DockStyle.Top,
            Height = 42,
            Text = Strings.MainForm_Details,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI Semibold", 8.5f),
            ForeColor = _palette.Muted,
            BackColor = _palette.Header
        };
        contentSplit.Panel2.Controls.Add(_details);
        contentSplit.Panel2.Controls.Add(detailHeader);
        mainSplit.Panel2.Controls.Add(contentSplit);

        _status = new StatusStrip { SizingGrip = false, BackColor = _palette.Surface };
        _statusText = new ToolStripStatusLabel(Strings.MainForm_Ready) { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        _status.Items.Add(_statusText);

        // The same docking order applies to the form. The status strip and toolbar, added last,
        // are placed first, then the overview goes below the toolbar, and the main split fills
        // what remains.
        Controls.Add(mainSplit);
        Controls.Add(overview);
        Controls.Add(toolbar);
        Controls.Add(_status);
        // On a theme change, rows of hidden, disabled or grayed questions get the new muted color,
        // and the others go back to Color.Empty to inherit the grid style. The details are rebuilt
        // because their colors are set into the rich text itself.
        ThemeChanged += (_, _) =>
        {
            _palette = ThemeContext.Current;
            foreach (DataGridViewRow row in _questions.Rows)
            {
                if (row.Tag is QuestionRow question)
                {
                    row.DefaultCellStyle.ForeColor = question.State.Suppressed || question.State.Disabled || question.State.GrayedOut
                        ? _palette.Muted
                        : Color.Empty;
                }
            }
            RefreshDetails();
        };
        toolbar.Dock = DockStyle.Top;

        // Splitter limits are applied only once the window has its real size. For a main split
        // 1400 pixels wide, the distance is clamp(300, 240, 800) = 300. For a content area 800
        // high with a 4-pixel splitter, the top pane minimum is min(500, 516) = 500 and the
        // distance is clamp(760, 500, 516) = 516.
        Shown += (_, _) =>
        {
            mainSplit.Panel1MinSize = 240;
            mainSplit.Panel2MinSize = 600;
            mainSplit.SplitterDistance = Math.Clamp(300, mainSplit.Panel1MinSize, Math.Max(mainSplit.Panel1MinSize, mainSplit.ClientSize.Width - mainSplit.Panel2MinSize));
            int contentHeight = contentSplit.ClientSize.Height;
            contentSplit.Panel1MinSize = Math.Min(500, Math.Max(0, contentHeight - 280 - contentSplit.SplitterWidth));
            contentSplit.Panel2MinSize = 280;
            contentSplit.SplitterDistance = Math.Clamp(760, contentSplit.Panel1MinSize, Math.Max(contentSplit.Panel1MinSize, contentHeight - contentSplit.Panel2MinSize - contentSplit.SplitterWidth));
            InitialLoad();
        };
    }

    private Label AddMetric(Control parent, string caption, int x, int y)
    {
        var value = new Label
        {
            AutoSize = true,
            Text = "—",
            Font = new Font("Segoe UI Semibold", 11f),
            ForeColor = _palette.Accent,
            Location = new Point(x, y)
        };
        parent.Controls.Add(value);
        var label = new Label
        {
            AutoSize = true,
            Text = caption,
            ForeColor = _palette.Muted,
            Location = new Point(x + 38, y + 3)
        };
        parent.Controls.Add(label);
        return value;
    }

    /// <summary>
    /// LoadSnapshot reports its own errors, so these handlers only see failures from resolving the
    /// initial source. A missing export becomes a hint in the status bar instead of an error box.
    /// </summary>
    private void InitialLoad()
    {
        try
        {
            LoadSnapshot(SetupSnapshotLoader.ResolveExportPath(_initialSource));
        }
        catch (FileNotFoundException)
        {
            _statusText.Text = Strings.MainForm_OpenArtifactsHiiExportBinToInspectACapturedFirmwareSetup;
        }
        catch (Exception ex)
        {
            ShowLoadError(ex);
        }
    }

    private void OpenSnapshot()
    {
        using OpenFileDialog dialog = new()
        {
            Title = Strings.MainForm_OpenRendarenFirmwareSnapshot,
            Filter = Strings.MainForm_RendarenHiiExportHiiExportBinHiiExportBinBinaryFilesBinBinAllFiles,
            CheckFileExists = true
        };
        // A cancelled dialog leaves the current snapshot untouched.
        if (dialog.ShowDialog(this) == DialogResult.OK)
            LoadSnapshot(dialog.FileName);
    }

    private void ReloadSnapshot()
    {
        if (_snapshot == null)
        {
            OpenSnapshot();
            return;
        }
        // Reloads from the export path stored in the current snapshot.
        LoadSnapshot(_snapshot.ExportPath);
    }

    private void LoadSnapshot(string source)
    {
        try
        {
            Cursor = Cursors.WaitCursor;
            _statusText.Text = Strings.MainForm_LoadingFirmwareSnapshot;
            // DoEvents lets the status text and the wait cursor paint before the load blocks the
            // UI thread.
            Application.DoEvents();
            SetupSnapshot snapshot = SetupSnapshotLoader.Load(source);
            // The snapshot is stored only after Load returns, so a failed load keeps the previous
            // one for Reload.
            _snapshot = snapshot;
            string? directory = Path.GetDirectoryName(snapshot.ExportPath);
            string exportFolder = Path.GetFileName(directory) ?? string.Empty;
            // For D:\dumps\board\export.bin the label reads "board  •  D:\dumps\board\export.bin";
            // without a folder name only the path is shown.
            _sourceLabel.Text = string.IsNullOrWhiteSpace(exportFolder) ? snapshot.ExportPath : exportFolder + "  •  " + snapshot.ExportPath;
            _packageValue.Text = snapshot.PackageListCount.ToString(CultureInfo.InvariantCulture);
            _formSetValue.Text = snapshot.FormSets.Count.ToString(CultureInfo.InvariantCulture);
            _valueBlockValue.Text = snapshot.ConfigBlockCount.ToString(CultureInfo.InvariantCulture);
            _efiVariableValue.Text = snapshot.EfiVariableCount.ToString(CultureInfo.InvariantCulture);
            PopulateNavigation();
            // Forms and questions are summed across every form set for the status line.
            int forms = snapshot.FormSets.Sum(x => x.FormSet.Forms.Count);
            int questions = snapshot.FormSets.Sum(x => x.FormSet.Forms.Sum(y => y.Questions.Count));
            _statusText.Text = string.Format(Strings.MainForm_FormSetsFormsN0QuestionsReconstructed, snapshot.FormSets.Count, forms, questions);
        }
        catch (Exception ex)
        {
            ShowLoadError(ex);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    private void PopulateNavigation()
    {
        // BeginUpdate holds off repainting while the tree is rebuilt; EndUpdate in finally runs on
        // the early return and on errors too.
        _navigation.BeginUpdate();
        try
        {
            _navigation.Nodes.Clear();
            if (_snapshot == null)
                return;

            foreach (SetupFormSetView setup in _snapshot.FormSets)
            {
                // Untitled form sets fall back to their GUID and untitled forms to their form id.
                // The tags carry what AfterSelect needs.
                var node = new TreeNode(string.IsNullOrWhiteSpace(setup.FormSet.Title)
                    ? string.Format(Strings.MainForm_FormSet, setup.FormSet.Guid)
                    : setup.FormSet.Title)
                {
                    Tag = new FormSetNode(setup),
                    ToolTipText = setup.FormSet.Guid.ToString()
                };
                foreach (RENDAREN.Firmware.Core.Hii.Setup.FirmwareSetupForm form in setup.FormSet.Forms)
                {
                    node.Nodes.Add(new TreeNode(string.IsNullOrWhiteSpace(form.Title) ? string.Format(Strings.MainForm_FormXX4, form.FormId) : form.Title)
                    {
                        Tag = new FormNode(setup, form)
                    });
                }
                _navigation.Nodes.Add(node);
            }
            if (_navigation.Nodes.Count > 0)
            {
                _navigation.Nodes[0].Expand();
                // Selecting the first form, or the first form set when it has no forms, raises
                // AfterSelect and so fills the grid.
                _navigation.SelectedNode = _navigation.Nodes[0].Nodes.Count > 0 ? _navigation.Nodes[0].Nodes[0] : _navigation.Nodes[0];
            }
        }
        finally
        {
            _navigation.EndUpdate();
        }
    }

    private void NavigationAfterSelect(object? sender, TreeViewEventArgs e)
    {
        if (e.Node == null)
            return;
        switch (e.Node.Tag)
        {
            case FormNode node:
                _selectedFormSet = node.FormSet;
                _selectedForm = node.Form;
                break;
            case FormSetNode node:
                _selectedFormSet = node.FormSet;
                // A form set node shows its first form, or clears the grid when the set has none.
                _selectedForm = node.FormSet.FormSet.Forms.FirstOrDefault();
                break;
            default:
                _selectedFormSet = null;
                _selectedForm = null;
                break;
        }
        RefreshQuestions();
    }

    private void RefreshQuestions()
    {
        // Clearing first means each return below leaves either an empty grid or a freshly filled
        // one.
        _questions.Rows.Clear();
        Label? listHeader = _questions.Parent?.Controls["ListHeader"] as Label;
        if (_selectedFormSet == null || _selectedForm == null)
        {
            if (listHeader != null)
                listHeader.Text = Strings.MainForm_SelectASetupMenu;
            _details.Clear();
            return;
        }
        if (listHeader != null)
            listHeader.Text = string.Format(Strings.MainForm_FormXX4_53, _selectedForm.Title, _selectedForm.FormId);

        int displayed = 0;
        int values = 0;
        foreach (RENDAREN.Firmware.Core.Hii.Setup.FirmwareSetupQuestion question in _selectedForm.Questions)
        {
            // Questions without conditions skip evaluation and are treated as fully active; for
            // the rest, state comes from the form set's current values.
            var state = question.Conditions.Count == 0
                ? new RENDAREN.Firmware.Core.Hii.Setup.FirmwareSetupQuestionState(false, false, false, false)
                : RENDAREN.Firmware.Core.Hii.Setup.FirmwareSetupQuestionStateEvaluator.Evaluate(question, _selectedFormSet.Values);
            // Suppressed questions are left out unless the suppressed toggle is checked; when
            // shown, they are drawn in the muted color.
            if (state.Suppressed && !_showHidden.Checked)
                continue;
            // raw and origin are kept in the row tag even when no value resolves; HasValue tells
            // later readers whether to use them.
            bool hasValue = _selectedFormSet.Values.TryGetQuestionValue(question.QuestionId, out ulong raw, out RENDAREN.Firmware.Core.Hii.Setup.FirmwareSetupValueOrigin origin);
            if (hasValue)
                values++;
            string current = hasValue ? FormatCurrentValue(question, raw) : "—";
            string hiddenState = FormatState(state);
            string source = hasValue ? FormatOrigin(origin) : "—";
            int index = _questions.Rows.Add(DisplayPrompt(question), current, hiddenState, source, $"0x{question.QuestionId:X4}");
            DataGridViewRow row = _questions.Rows[index];
            row.Tag = new QuestionRow(question, state, hasValue, raw, origin);
            if (state.Suppressed || state.Disabled || state.GrayedOut)
                row.DefaultCellStyle.ForeColor = _palette.Muted;
            displayed++;
        }
        // displayed counts the rows added, and values counts those with a resolved current value.
        _statusText.Text = string.Format(Strings.MainForm_N0DisplayedN0WithAResolvedCurrentValue, _selectedForm.Title, displayed, values);
        if (_questions.Rows.Count > 0)
        {
            // Selecting the first row raises SelectionChanged, which fills the detail view.
            _questions.ClearSelection();
            _questions.Rows[0].Selected = true;
            _questions.CurrentCell = _questions.Rows[0].Cells[0];
        }
        else
        {
            _details.Text = Strings.MainForm_NoVisibleQuestionsInThisForm;
        }
    }

    private void RefreshDetails()
    {
        // Without a selected row carrying question data, the details are cleared.
        if (_questions.SelectedRows.Count == 0 || _questions.SelectedRows[0].Tag is not QuestionRow row)
        {
            _details.Clear();
            return;
        }
        RENDAREN.Firmware.Core.Hii.Setup.FirmwareSetupQuestion question = row.Question;
        _details.Clear();
        // Each AppendDetail call adds one styled run; line breaks come from the text itself.
        AppendDetail(DisplayPrompt(question), 14f, FontStyle.Bold, _palette.Text);
        AppendDetail(Environment.NewLine + question.Type.ToUpperInvariant(), 8.5f, FontStyle.Bold, _palette.Accent);
        if (row.HasValue)
        {
            AppendDetail(Environment.NewLine + Environment.NewLine + string.Format(Strings.MainForm_CurrentValue, FormatCurrentValue(question, row.RawValue)), 10f, FontStyle.Regular, _palette.Text);
            AppendDetail(string.Format(Strings.MainForm_Source_60, FormatOrigin(row.Origin)), 8.5f, FontStyle.Regular, _palette.Muted);
        }
        string? defaultValue = FormatDefault(question);
        if (defaultValue != null)
            AppendDetail(string.Format(Strings.MainForm_Default, defaultValue), 9.5f, FontStyle.Regular, _palette.Text);
        if (!string.IsNullOrWhiteSpace(question.Help))
            AppendDetail(string.Format(Strings.MainForm_Help, question.Help.Trim()), 9.5f, FontStyle.Regular, _palette.Text);
        AppendDetail(string.Format(Strings.MainForm_State_63, FormatState(row.State)), 9f, FontStyle.Regular, _palette.Text);
        AppendDetail(string.Format(Strings.MainForm_QuestionXX4, question.QuestionId) + string.Format(Strings.MainForm_VarstoreXX4, question.VarStoreId) + string.Format(Strings.MainForm_OffsetXX4, question.VarStoreInfo) + (question.ValueWidth is { } width ? string.Format(Strings.MainForm_WidthByteS, width) : string.Empty), 8.5f, FontStyle.Regular, _palette.Muted);
        if (question.Conditions.Count > 0)
        {
            AppendDetail(Strings.MainForm_Conditions, 9f, FontStyle.Bold, _palette.Text);
            foreach (RENDAREN.Firmware.Core.Hii.Setup.FirmwareSetupCondition condition in question.Conditions)
            {
                // Each condition is printed as its type followed by its tokens joined with spaces,
                // or a placeholder when the expression is empty.
                string expression = condition.Expression.Count == 0 ? Strings.MainForm_Empty : string.Join(" ", condition.Expression.Select(FormatExpressionToken));
                AppendDetail("\n" + condition.Type + ": " + expression, 8.5f, FontStyle.Regular, _palette.Muted);
            }
        }
    }

    /// <summary>
    /// Appends the text, selects just that run to set its font and color, then collapses the
    /// selection at the end of the text.
    /// </summary>
    private void AppendDetail(string text, float size, FontStyle style, Color color)
    {
        int start = _details.TextLength;
        _details.AppendText(text);
        _details.Select(start, text.Length);
        if (!_detailFonts.TryGetValue((size, style), out Font? font))
            _detailFonts.Add((size, style), font = new Font("Segoe UI", size, style));
        _details.SelectionFont = font;
        _details.SelectionColor = color;
        _details.Select(_details.TextLength, 0);
    }

    private static string DisplayPrompt(RENDAREN.Firmware.Core.Hii.Setup.FirmwareSetupQuestion question)
    {
        // Line breaks become spaces so the prompt fits a grid row. Without a prompt the id is
        // shown instead, so question 42 becomes #002A.
        if (!string.IsNullOrWhiteSpace(question.Prompt))
            return question.Prompt.Replace("\r", " ").Replace("\n", " ").Trim();
        return $"#{question.QuestionId:X4}";
    }

    private static string FormatCurrentValue(RENDAREN.Firmware.Core.Hii.Setup.FirmwareSetupQuestion question, ulong raw)
    {
        // The first option whose value parses to the raw number supplies the label, so an option
        // "0x1" labelled Enabled shows a raw 1 as "Enabled  (1)". Options whose value does not
        // parse never match.
        RENDAREN.Firmware.Core.Hii.Setup.FirmwareSetupOption? option = question.Options.FirstOrDefault(x => TryParseValue(x.Value, out ulong parsed) && parsed == raw);
        if (option != null && !string.IsNullOrWhiteSpace(option.Text))
            return $"{option.Text}  ({raw})";
        // Checkboxes without a matching option read as disabled for 0 and enabled otherwise; any
        // other type shows the plain decimal number.
        if (question.Type.Equals("Checkbox", StringComparison.OrdinalIgnoreCase))
            return raw == 0 ? Strings.MainForm_Disabled : string.Format(Strings.MainForm_Enabled, raw);
        return raw.ToString(CultureInfo.InvariantCulture);
    }

    private static string? FormatDefault(RENDAREN.Firmware.Core.Hii.Setup.FirmwareSetupQuestion question)
    {
        // Uses the first option flagged as default, shown as its text with the value in
        // parentheses, or the bare value when the text is blank.
        RENDAREN.Firmware.Core.Hii.Setup.FirmwareSetupOption? option = question.Options.FirstOrDefault(x => x.IsDefault);
        if (option == null)
            return null;
        return string.IsNullOrWhiteSpace(option.Text) ? option.Value : option.Text + "  (" + option.Value + ")";
    }

    private static bool TryParseValue(string text, out ulong value)
    {
        value = 0;
        // A 0x or 0X prefix selects hex: "0x1F" gives 31, "31" gives 31, and "1F" fails because it
        // has no prefix.
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return ulong.TryParse(text.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
        return ulong.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    private static string FormatState(RENDAREN.Firmware.Core.Hii.Setup.FirmwareSetupQuestionState state)
    {
        // Flags are listed in a fixed order (hidden, grayed, disabled, unknown) and joined with
        // commas; with none set, the state reads active.
        List<string> values = new(4);
        if (state.Suppressed)
            values.Add(Strings.MainForm_Hidden);
        if (state.GrayedOut)
            values.Add(Strings.MainForm_Grayed);
        if (state.Disabled)
            values.Add(Strings.MainForm_Disabled_86);
        if (state.HasUnknownConditions)
            values.Add(Strings.MainForm_Unknown);
        return values.Count == 0 ? Strings.MainForm_Active : string.Join(", ", values);
    }

    /// <summary>
    /// Origins not listed here display as unknown.
    /// </summary>
    private static string FormatOrigin(RENDAREN.Firmware.Core.Hii.Setup.FirmwareSetupValueOrigin origin) => origin switch
    {
        RENDAREN.Firmware.Core.Hii.Setup.FirmwareSetupValueOrigin.Preboot => Strings.MainForm_Preboot,
        RENDAREN.Firmware.Core.Hii.Setup.FirmwareSetupValueOrigin.Windows => Strings.MainForm_Windows,
        RENDAREN.Firmware.Core.Hii.Setup.FirmwareSetupValueOrigin.Derived => Strings.MainForm_Derived,
        RENDAREN.Firmware.Core.Hii.Setup.FirmwareSetupValueOrigin.Oem => Strings.MainForm_Oem,
        _ => Strings.MainForm_Unknown
    };

    private static string FormatExpressionToken(RENDAREN.Firmware.Core.Hii.Setup.FirmwareSetupExpressionToken token)
    {
        // The first matching shape wins: a question reference, then a store and offset pair, then
        // a detail, then a value, and otherwise the bare type. A token of type T on question 0x10
        // with detail 1 prints T(0x0010,1).
        if (token.QuestionId is { } questionId)
            return token.Detail == null
                ? $"{token.Type}(0x{questionId:X4})"
                : $"{token.Type}(0x{questionId:X4},{token.Detail})";
        if (token.VarStoreId is { } store && token.VarStoreInfo is { } offset)
            return $"{token.Type}(store=0x{store:X4},offset=0x{offset:X4})";
        if (token.Detail != null)
            return token.Type + "(" + token.Detail + ")";
        return token.Value is { } value ? $"{token.Type}({value})" : token.Type;
    }

    private void ShowLoadError(Exception ex)
    {
        // Shows the failure both in the status bar and in a modal error box.
        _statusText.Text = string.Format(Strings.MainForm_LoadFailed, ex.Message);
        RendarenMessageBox.Show(this, ex.Message, Strings.MainForm_RendarenFirmwareSetup, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    /// <summary>
    /// Tree node tags; both the form set node and the form node keep the form set, so a selection
    /// can reach its values.
    /// </summary>
    private sealed record FormSetNode(SetupFormSetView FormSet);
    private sealed record FormNode(SetupFormSetView FormSet, RENDAREN.Firmware.Core.Hii.Setup.FirmwareSetupForm Form);
    /// <summary>
    /// Grid row tag that keeps the state and value computed when the row was built, so the details
    /// and the theme recolor do not evaluate them again.
    /// </summary>
    private sealed record QuestionRow(
        RENDAREN.Firmware.Core.Hii.Setup.FirmwareSetupQuestion Question,
        RENDAREN.Firmware.Core.Hii.Setup.FirmwareSetupQuestionState State,
        bool HasValue,
        ulong RawValue,
        RENDAREN.Firmware.Core.Hii.Setup.FirmwareSetupValueOrigin Origin);
}
