/*
 * A WinForms page that edits one issuer store on disk: the organisation's signing key, its vendor
 * certificate and a list of customers, each with lock settings and two keys. The store is read
 * into `data` on first load, and nothing else reads it. Every action builds a new `IssuerData` or
 * `IssuerCustomer` through `ManagementIssuer`, swaps it in, saves the whole store to `path`, and
 * then redraws through `ShowOrganisation`, `ShowCustomers` or `ShowCustomer`. The `filling` flag
 * stops the form's own refills from being written back. Customer actions call `StoreCustomer`
 * first, so they work on what the form currently shows.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using RENDAREN.Management;
using RENDAREN.UI.WinForms;

namespace RENDAREN.App;

/// <summary>
/// The management console: everything one organisation needs to manage the
/// tools on its RENDAREN's, in one record - its signing key and certificate, a
/// password-protected backup of both, then per customer the management files
/// for each device.
/// </summary>
sealed class ManagementConsoleView : UserControl
{
    /// <summary>
    /// Location of the store, fixed at construction; `LoadStore` and `Save` both use it and nothing
    /// changes it.
    /// </summary>
    readonly string path;
    /// <summary>
    /// The whole in-memory store. It starts empty until `OnLoad` replaces it, and it is always
    /// saved whole, so any change made here reaches disk only through `Save`.
    /// </summary>
    IssuerData data = new();
    /// <summary>
    /// True while `ShowCustomer` writes into the editors, so that a `StoreCustomer` call during
    /// that time returns without storing half-filled values.
    /// </summary>
    bool filling;
    /// <summary>
    /// Guards `OnLoad` so the store is read at most once per control, however often the load event
    /// is raised.
    /// </summary>
    bool storeLoaded;

    /// <summary>
    /// Status line for key and certificate. Its wrap width is set from `page.SizeChanged`, not
    /// here.
    /// </summary>
    readonly Label organisation = new()
    {
        AutoSize = true,
        Dock = DockStyle.Fill,
        Margin = new Padding(0, 0, 0, 8)
    };
    /// <summary>
    /// `ShowOrganisation` shows this only while there is no signing key, and shows the next two
    /// only once there is one.
    /// </summary>
    readonly RendarenButton createKey = new() { Text = Strings.ManagementConsole_CreateKey, AutoSize = true };
    readonly RendarenButton savePublicKey = new() { Text = Strings.ManagementConsole_SavePublicKey, AutoSize = true };
    readonly RendarenButton importCertificate = new() { Text = Strings.ManagementConsole_ImportCertificate, AutoSize = true };
    /// <summary>
    /// Backup and restore are never hidden, so a store can be restored before any key exists.
    /// </summary>
    readonly RendarenButton backup = new() { Text = Strings.ManagementConsole_Backup, AutoSize = true };
    readonly RendarenButton restore = new() { Text = Strings.ManagementConsole_Restore, AutoSize = true };
    /// <summary>
    /// Single selection, with each item's `Tag` holding the customer's `Id`. `Selected` looks the
    /// record up by that id, so the sorted display order never has to match `data.Customers`.
    /// </summary>
    readonly RendarenListView customers = new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        HideSelection = false,
        MultiSelect = false,
        HeaderStyle = ColumnHeaderStyle.None
    };
    /// <summary>
    /// Its Enabled state is decided in `ShowOrganisation` from the certificate's kind and the
    /// customer count.
    /// </summary>
    readonly RendarenButton addCustomer = new()
    {
        Text = Strings.ManagementConsole_AddCustomer,
        AutoSize = true,
        Dock = DockStyle.Bottom
    };
    /// <summary>
    /// Captions go in column 0 and editors in column 1. `Field` adds rows by raising `RowCount` one
    /// at a time.
    /// </summary>
    readonly TableLayoutPanel details = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        ColumnCount = 2,
        Padding = new Padding(16, 0, 0, 0)
    };
    /// <summary>
    /// Disabled by `ShowCustomer` whenever no single customer is selected.
    /// </summary>
    readonly FlowLayoutPanel customerActions = new()
    {
        Name = "customerActions",
        Dock = DockStyle.Fill,
        AutoSize = true,
        WrapContents = true,
        Margin = Padding.Empty
    };
    readonly TextBox customerName = new() { Dock = DockStyle.Fill };
    readonly TextBox phone = new() { Dock = DockStyle.Fill };
    readonly TextBox mail = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// The range is 1 to 1440. `ShowCustomer` clamps stored values into it, because setting `Value`
    /// outside `Minimum`/`Maximum` throws.
    /// </summary>
    readonly NumericUpDown minutes = new()
    {
        Minimum = 1,
        Maximum = 1440,
        Value = 30,
        Width = 90
    };
    /// <summary>
    /// Filled once from `Modules`; the checked entries are the module ids the customer locks.
    /// </summary>
    readonly RendarenCheckedListBox lockedModules = new()
    {
        Dock = DockStyle.Fill,
        CheckOnClick = true,
        IntegralHeight = false,
        Height = 150
    };
    /// <summary>
    /// Filled once from `RendarenPermission.Writes`; the checked entries are the writes the
    /// customer leaves free.
    /// </summary>
    readonly RendarenCheckedListBox freeWrites = new()
    {
        Dock = DockStyle.Fill,
        CheckOnClick = true,
        IntegralHeight = false,
        Height = 150
    };
    /// <summary>
    /// Free-text id lists split by `Ids`. `otherModules` and `otherWrites` hold only ids that have
    /// no checkbox above.
    /// </summary>
    readonly TextBox otherModules = new() { Dock = DockStyle.Fill };
    readonly TextBox tools = new() { Dock = DockStyle.Fill };
    readonly TextBox otherWrites = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Shows the selected customer's generation; `IssueFile` updates it directly after a file is
    /// written.
    /// </summary>
    readonly Label generation = new()
    {
        AutoSize = true,
        Dock = DockStyle.Fill,
        Margin = new Padding(0, 6, 0, 6)
    };
    /// <summary>
    /// Issue and release share `IssueFile` and differ only in its flag.
    /// </summary>
    readonly RendarenButton issue = new() { Text = Strings.ManagementConsole_Issue, AutoSize = true, Accent = true };
    readonly RendarenButton keys = new() { Text = Strings.ManagementConsole_Keys, AutoSize = true };
    readonly RendarenButton replaceIssuer = new() { Text = Strings.ManagementConsole_ReplaceIssuerKey, AutoSize = true };
    readonly RendarenButton replaceAdministrator = new() { Text = Strings.ManagementConsole_ReplaceAdministratorKey, AutoSize = true };
    readonly RendarenButton release = new() { Text = Strings.ManagementConsole_Release, AutoSize = true };

    /// <summary>
    /// Uses the default store location; the internal constructor lets a different path be given.
    /// </summary>
    public ManagementConsoleView() : this(ManagementIssuer.DefaultPath)
    {
    }

    /// <summary>
    /// Builds the layout only. The store is not read until `OnLoad`, so the page first shows the
    /// no-key state from an empty `IssuerData`.
    /// </summary>
    internal ManagementConsoleView(string storePath)
    {
        path = storePath;

        // The structure fills whatever the wizard gives it; Dock is what keeps
        // that working once there is more in here than one button (a flow
        // panel packs its children to the top edge, whatever is left over).
        // Padding keeps the content off the chrome's edge on every side.
        Dock = DockStyle.Fill;
        Padding = new Padding(12);

        var organisationActions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            WrapContents = true,
            Margin = new Padding(0, 0, 0, 10)
        };
        organisationActions.Controls.AddRange([
            createKey,
            savePublicKey,
            importCertificate,
            backup,
            restore
        ]);

        // A single unnamed column, because the header row is hidden and only names are listed.
        customers.Columns.Add("", 240);
        var list = new Panel { Dock = DockStyle.Fill };
        list.Controls.Add(customers);
        // Added after the list, so docking gives the button the bottom strip first and the filled
        // list takes what is left.
        list.Controls.Add(addCustomer);

        details.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
        details.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65));
        // The labels wrap to the details' own width rather than shoving the
        // controls to the right when they run long.
        details.SizeChanged += delegate
        {
            // Example: a details width of 616 minus 16 padding is 600; 35% of that is 210, and
            // minus 12 for the caption's right margin gives 198. `Math.Max(1, …)` keeps the width
            // at 1 or more, because a maximum width of 0 would mean no limit.
            int column = Math.Max(1,
                (int)((details.ClientSize.Width - details.Padding.Horizontal) * 0.35)
                - 12);
            foreach (Control control in details.Controls)
            {
                // Only captions in column 0 are limited. The editors and the `generation` label
                // sit in column 1 and are left alone.
                if (control is Label && details.GetColumn(control) == 0)
                    control.MaximumSize = new Size(column, 0);
            }
        };
        // The order of these calls is the top-to-bottom order of the rows.
        Field(Strings.ManagementConsole_CustomerName, customerName);
        Field(Strings.ManagementConsole_Phone, phone);
        Field(Strings.ManagementConsole_Mail, mail);
        Field(Strings.ManagementConsole_Minutes, minutes);
        Field(Strings.ManagementConsole_LockedModules, lockedModules);
        Field(Strings.ManagementConsole_FreeWrites, freeWrites);
        Field(Strings.ManagementConsole_OtherModules, otherModules);
        Field(Strings.ManagementConsole_Tools, tools);
        Field(Strings.ManagementConsole_OtherWrites, otherWrites);
        // The generation label gets a row of its own in column 1, with no caption beside it.
        details.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        details.Controls.Add(generation, 1, details.RowCount++);

        customerActions.Controls.AddRange([
            issue,
            keys,
            replaceIssuer,
            replaceAdministrator,
            release
        ]);

        // The details panel packs its fields from the top, so a customer with
        // enough of them is cut off at the window's edge with no way to reach
        // the last one. It gets a scroll bar instead.
        var detailsScroll = new Panel
        {
            Name = "customerDetailScroll",
            Dock = DockStyle.Fill,
            AutoScroll = true
        };
        // `details` is docked to the top and sizes itself to its rows, so once it is taller than
        // this panel, `AutoScroll` shows a bar.
        detailsScroll.Controls.Add(details);

        // The customer list and its details sit side by side: the list gets
        // its share of the width, and the details get the rest.
        var customerArea = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1
        };
        // The list takes 28% of the width and the details take 72%.
        customerArea.ColumnStyles.Add(
            new ColumnStyle(SizeType.Percent, 28));
        customerArea.ColumnStyles.Add(
            new ColumnStyle(SizeType.Percent, 72));
        customerArea.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        customerArea.Controls.Add(list, 0, 0);
        customerArea.Controls.Add(detailsScroll, 1, 0);

        // The organisation's record above, every customer below - the list on
        // the left, the selected one's details on the right - and the selected
        // customer's actions at the bottom.
        var page = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4
        };
        page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // A label's wrap width is its parent's client area, which no layout
        // pass tells it until it is wider than that: a caption that already
        // holds every pixel under its restriction stayed put while the whole
        // table widened under it. This pass only changes the restriction, so
        // no pass it causes can come back here - there is no loop to close.
        page.SizeChanged += delegate
        {
            // The margin is subtracted so the text plus its margins fit the page. With the zero
            // side margins set above, a page 800 wide gives a limit of 800.
            organisation.MaximumSize = new Size(Math.Max(1,
                page.ClientSize.Width - organisation.Margin.Horizontal), 0);
        };
        // The status row and the organisation buttons size to their content, the customer area
        // takes all remaining height, and the customer buttons size to theirs at the bottom.
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        page.Controls.Add(organisation, 0, 0);
        page.Controls.Add(organisationActions, 0, 1);
        page.Controls.Add(customerArea, 0, 2);
        page.Controls.Add(customerActions, 0, 3);
        Controls.Add(page);

        // Captions come from `Label`; an id with no resource string is shown as itself.
        foreach (string id in Modules)
            lockedModules.Items.Add(new LabeledId(id, Label("Module", id)));
        foreach (string id in RendarenPermission.Writes)
            freeWrites.Items.Add(new LabeledId(id, Label("Permission", id)));

        createKey.Click += delegate { CreateKey(); };
        savePublicKey.Click += delegate { SavePublicKey(); };
        importCertificate.Click += delegate { ImportCertificate(); };
        backup.Click += delegate { Backup(); };
        restore.Click += delegate { Restore(); };
        addCustomer.Click += delegate { AddCustomer(); };
        // Selection changes refill the details. `ShowCustomers` also calls `ShowCustomer` after
        // rebuilding, because a rebuild may leave nothing selected.
        customers.SelectedIndexChanged += delegate { ShowCustomer(); };
        issue.Click += delegate { IssueFile(false); };
        release.Click += delegate { IssueFile(true); };
        keys.Click += delegate { ShowKeys(); };
        replaceIssuer.Click += delegate { ReplaceKey(ManagementRole.Issuer); };
        replaceAdministrator.Click += delegate { ReplaceKey(ManagementRole.Administrator); };
        // Stored when the operator leaves a field.
        foreach (Control control in new Control[]
                     { customerName, phone, mail, otherModules, tools, otherWrites })
            control.Leave += delegate { StoreCustomer(); };
        minutes.Leave += delegate { StoreCustomer(); };
        lockedModules.Leave += delegate { StoreCustomer(); };
        freeWrites.Leave += delegate { StoreCustomer(); };
        // A local function, callable above its declaration. It places the caption at column 0 and
        // the control at column 1 of the current row, then moves `RowCount` on by one.
        void Field(string label, Control control)
        {
            details.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            details.Controls.Add(new Label
            {
                Text = label,
                AutoSize = true,
                Margin = new Padding(0, 6, 12, 6)
            }, 0, details.RowCount);
            control.Margin = new Padding(0, 3, 0, 3);
            details.Controls.Add(control, 1, details.RowCount++);
        }
        // Draws the empty state so the page is consistent before the store arrives.
        ShowOrganisation();
        ShowCustomers();
    }

    /// <summary>Loading needs the toolkit's theme, which the constructor has
    /// not ensured yet - the page is built underneath whoever shows it.</summary>
    protected override void OnLoad(EventArgs e)
    {
        // Base handlers run first. Both checks below keep a designer from reading the store.
        base.OnLoad(e);
        if (storeLoaded || DesignMode
            || LicenseManager.UsageMode == LicenseUsageMode.Designtime)
            return;
        // The flag is set before loading, so a failed read is not retried on a later load event.
        storeLoaded = true;
        LoadStore();
    }

    /// <summary>A store that is already there but cannot be read is reported
    /// rather than silently accepted - it holds keys that may exist nowhere
    /// else.</summary>
    void LoadStore()
    {
        // Only the listed read and parse failures are caught; any other exception propagates.
        try
        {
            data = ManagementIssuer.Load(path);
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            RendarenErrorDialog.Show(FindForm(), Strings.ManagementConsole_Name,
                Strings.ManagementConsole_StoreUnreadable, exception);
            // `data` stays empty here, and with no key the button would be visible. Disabling it
            // stops a new key from being created and saved over the file that could not be read.
            createKey.Enabled = false;
        }
        ShowOrganisation();
        ShowCustomers();
    }

    /// <summary>
    /// Writes the entire store. A failure is reported but not rethrown, so the in-memory change
    /// stays visible while the file keeps its old contents.
    /// </summary>
    void Save()
    {
        try
        {
            ManagementIssuer.Save(path, data);
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or CryptographicException)
        {
            RendarenErrorDialog.Show(FindForm(), Strings.ManagementConsole_Name,
                Strings.ManagementConsole_StoreUnwritable, exception);
        }
    }

    /// <summary>What the organisation is approved for, from its certificate.
    /// The console does no expiry arithmetic of its own.</summary>
    ManagementCertificate Certificate =>
        data.Certificate is { } text
            ? ManagementFile.ReadCertificate(text, ManagementTrust.VendorKeys)
            : null;

    void ShowOrganisation()
    {
        ManagementCertificate certificate = Certificate;
        // There are three states: no key, a key with no certificate, and a certificate shown with
        // its organisation and expiry. The expiry is a local short date, or the no-expiry text
        // when `ExpiresAtUtc` is null.
        organisation.Text = data.SigningKey.Length == 0
            ? Strings.ManagementConsole_NoKey
            : certificate is null ? Strings.ManagementConsole_NoCertificate : string.Format(
                certificate.Kind is ManagementIssuerKind.Enterprise
                    ? Strings.ManagementConsole_CertifiedEnterprise
                    : Strings.ManagementConsole_CertifiedSystemhaus,
                certificate.Organisation,
                certificate.ExpiresAtUtc?.ToLocalTime().ToString("d")
                ?? Strings.ManagementConsole_NoExpiry);
        createKey.Visible = data.SigningKey.Length == 0;
        savePublicKey.Visible = importCertificate.Visible = data.SigningKey.Length != 0;
        // An enterprise holds one customer: the organisation its certificate
        // names.
        addCustomer.Enabled = certificate is not null && (certificate.Kind
            is ManagementIssuerKind.Systemhaus || data.Customers.Count == 0);
    }

    /// <summary>Customers are listed by name.</summary>
    void ShowCustomers(string select = null)
    {
        // Batching keeps the list from redrawing once per item while it is cleared and refilled.
        customers.BeginUpdate();
        customers.Items.Clear();
        // Sorted by name using the current culture, ignoring case. Only the display is sorted;
        // `data.Customers` keeps its own order.
        foreach (IssuerCustomer customer in data.Customers.OrderBy(c => c.Name,
                     StringComparer.CurrentCultureIgnoreCase))
        {
            customers.Items.Add(new ListViewItem(customer.Name)
            {
                Tag = customer.Id,
                Selected = customer.Id == select
            });
        }
        customers.EndUpdate();
        ShowCustomer();
    }

    /// <summary>
    /// Null unless exactly one item is selected, and also null when that item's id is no longer in
    /// `data`.
    /// </summary>
    IssuerCustomer Selected => customers.SelectedItems.Count == 1
        ? data.Customers.FirstOrDefault(c => c.Id == (string)customers.SelectedItems[0].Tag)
        : null;

    void ShowCustomer()
    {
        IssuerCustomer customer = Selected;
        // Editors are enabled only with a customer. Labels stay as they are, and that includes
        // `generation`.
        foreach (Control control in details.Controls)
        {
            if (!(control is Label))
                control.Enabled = customer is not null;
        }
        customerActions.Enabled = customer is not null;
        filling = true;
        customerName.Text = customer?.Name ?? "";
        // An enterprise's single customer is named by its certificate, so the name cannot be
        // edited.
        customerName.ReadOnly =
            Certificate is { Kind: ManagementIssuerKind.Enterprise };
        phone.Text = customer?.Contact.Phone ?? "";
        mail.Text = customer?.Contact.Mail ?? "";
        // Shows 30 when no customer is selected; stored values outside 1 to 1440 are pulled to the
        // nearest bound.
        minutes.Value = Math.Clamp(customer?.UnlockMinutes ?? 30, 1, 1440);
        for (int index = 0; index < lockedModules.Items.Count; index++)
        {
            // The `== true` turns the null result for no customer into unchecked.
            lockedModules.SetItemChecked(index,
                customer?.LockedModules.Contains(
                    ((LabeledId)lockedModules.Items[index]).Key) == true);
        }
        for (int index = 0; index < freeWrites.Items.Count; index++)
        {
            freeWrites.SetItemChecked(index,
                customer?.FreeWrites.Contains(
                    ((LabeledId)freeWrites.Items[index]).Key) == true);
        }
        // Only ids missing from `Modules` appear here, so the checkboxes and this box together
        // show the whole list. For example, `["rendaren.usb", "x.y"]` checks usb and puts `x.y` in
        // the text box.
        otherModules.Text = string.Join(", ", customer?.LockedModules
            .Where(id => !Modules.Contains(id)) ?? []);
        tools.Text = string.Join(", ", customer?.LockedTools ?? []);
        // Same split as for modules, using `RendarenPermission.Writes` as the known set.
        otherWrites.Text = string.Join(", ", customer?.FreeWrites
            .Where(id => !RendarenPermission.Writes.Contains(id)) ?? []);
        generation.Text = customer is null ? ""
            : string.Format(Strings.ManagementConsole_Generation, customer.Generation);
        filling = false;
    }

    IssuerCustomer StoreCustomer()
    {
        // Returns the current selection unstored while filling, and null when nothing is selected,
        // so callers can test for null.
        if (filling || Selected is not { } customer)
            return Selected;
        // A copy of the record is made with the form's values. A blank name keeps the old name,
        // the contact's web entry is carried over unchanged, and each list is the checked ids
        // followed by the typed ones.
        IssuerCustomer edited = customer with
        {
            Name = customerName.Text.Trim().Length > 0
                ? customerName.Text.Trim() : customer.Name,
            Contact = new ManagementContact(NullIfEmpty(phone.Text),
                NullIfEmpty(mail.Text), customer.Contact.Web),
            UnlockMinutes = (int)minutes.Value,
            LockedModules = [.. lockedModules.CheckedItems.Cast<LabeledId>()
                .Select(choice => choice.Key), .. Ids(otherModules.Text)],
            LockedTools = Ids(tools.Text),
            FreeWrites = [.. freeWrites.CheckedItems.Cast<LabeledId>()
                .Select(choice => choice.Key), .. Ids(otherWrites.Text)]
        };
        // Every call that gets past the guard saves the store, even when nothing was changed.
        Replace(edited);
        return edited;
    }

    /// <summary>
    /// Splits on commas, semicolons and spaces. For example, "a, b;c  d" becomes a, b, c and d, and
    /// empty text gives an empty array.
    /// </summary>
    static string[] Ids(string text) =>
        text.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries)
            .Select(id => id.Trim()).Where(id => id.Length > 0).ToArray();

    /// <summary>
    /// "  " becomes null and " 0171 " becomes "0171".
    /// </summary>
    static string NullIfEmpty(string text) =>
        string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// Matches by `Id`, so the customer must already be in `data.Customers`; a missing id gives
    /// index -1 and the list indexer throws. Only the selected item's text changes, and the list is
    /// not re-sorted.
    /// </summary>
    void Replace(IssuerCustomer customer)
    {
        data.Customers[data.Customers.FindIndex(c => c.Id == customer.Id)] = customer;
        Save();
        if (customers.SelectedItems.Count == 1)
            customers.SelectedItems[0].Text = customer.Name;
    }

    void CreateKey()
    {
        // Reachable only while no key exists, since the button is hidden afterwards; it is not
        // confirmed.
        data = ManagementIssuer.WithNewSigningKey(data);
        Save();
        ShowOrganisation();
    }

    void SavePublicKey()
    {
        using SaveFileDialog dialog = new()
        {
            Title = savePublicKey.Text,
            FileName = "rendaren-management-key.txt",
            Filter = Strings.ManagementConsole_TextFilter + " (*.txt)|*.txt"
        };
        if (dialog.ShowDialog(FindForm()) is not DialogResult.OK)
            return;
        try
        {
            // Writes the public half as text, in the form the store holds it.
            File.WriteAllText(dialog.FileName, data.PublicKey);
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException)
        {
            RendarenErrorDialog.Show(FindForm(), savePublicKey.Text,
                Strings.ManagementConsole_StoreUnwritable, exception);
        }
    }

    /// <summary>Installs the certificate the vendor's toolkit minted. It names
    /// the organisation and its expiry, so the operator never types either -
    /// and a certificate the store does not accept is refused.</summary>
    void ImportCertificate()
    {
        using OpenFileDialog dialog = new()
        {
            Title = importCertificate.Text,
            Filter = Strings.ManagementConsole_CertificateFilter
                + " (*.cpscertificate)|*.cpscertificate",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(FindForm()) is not DialogResult.OK)
            return;
        // A null result means the store refused the certificate, and `data` is left as it was.
        IssuerData updated = ManagementIssuer.WithCertificate(data,
            File.ReadAllText(dialog.FileName), ManagementTrust.VendorKeys);
        if (updated is null)
        {
            RendarenMessageBox.Show(FindForm(),
                Strings.ManagementConsole_CertificateRefused, importCertificate.Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        data = updated;
        // `ShowOrganisation` runs after the import so the status line and the Add button reflect
        // the new certificate.
        Save();
        ShowOrganisation();
    }

    /// <summary>An enterprise's one customer is the organisation the
    /// certificate names: what it may create is the vendor's to decide, not
    /// the operator's to type.</summary>
    void AddCustomer()
    {
        ManagementCertificate certificate = Certificate;
        // An enterprise gets its certificate's organisation without being prompted. For everyone
        // else, `Ask` returns null on cancel, which the next check treats like a blank name.
        string name = certificate is { Kind: ManagementIssuerKind.Enterprise }
            ? certificate.Organisation
            : Ask(addCustomer.Text, Strings.ManagementConsole_CustomerNamePrompt);
        if (string.IsNullOrWhiteSpace(name))
            return;
        IssuerCustomer customer = ManagementIssuer.NewCustomer(name.Trim());
        // The customer is added to the list, the store is saved, and `ShowOrganisation` then runs
        // so an enterprise's Add button turns off.
        data.Customers.Add(customer);
        Save();
        ShowOrganisation();
        // The new id is passed so the rebuilt list selects the new customer.
        ShowCustomers(customer.Id);
    }

    string Ask(string title, string prompt)
    {
        using RendarenTextInputDialog dialog = new(title, prompt, "", Strings.ManagementConsole_Continue,
            Strings.Window_Close);
        // Null on cancel; any text entered, including empty text, is returned as it is.
        return dialog.ShowDialog(FindForm()) is DialogResult.OK ? dialog.Value : null;
    }

    /// <summary>Builds the selected customer's management file and asks where
    /// to keep it. A release is confirmed first.</summary>
    void IssueFile(bool release)
    {
        // Stores the form first so the file is built from what the form shows.
        IssuerCustomer customer = StoreCustomer();
        if (customer is null)
            return;
        // A release needs an explicit Yes, and the default button is No.
        if (release
            && RendarenMessageBox.Show(FindForm(),
                string.Format(Strings.ManagementConsole_ReleaseConfirm, customer.Name),
                Strings.ManagementConsole_Release, MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        // Characters not allowed in file names become '_'. For example, "A/B" with generation 3 is
        // offered as "A_B-4.cpsmanaged", one past the stored generation.
        string safe = string.Concat(customer.Name.Select(c =>
            Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        using SaveFileDialog dialog = new()
        {
            Title = issue.Text,
            FileName = $"{safe}-{customer.Generation + 1}.cpsmanaged",
            Filter = $"{Strings.Management_FileFilter} (*.cpsmanaged)|*.cpsmanaged"
        };
        if (dialog.ShowDialog(FindForm()) is not DialogResult.OK)
            return;
        try
        {
            (byte[] bytes, IssuerCustomer advanced) = ManagementIssuer.NextFile(data,
                customer, DateTimeOffset.UtcNow, release);
            File.WriteAllBytes(dialog.FileName, bytes);
            Replace(advanced);
            generation.Text = string.Format(Strings.ManagementConsole_Generation, advanced.Generation);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidOperationException or CryptographicException)
        {
            RendarenErrorDialog.Show(FindForm(), issue.Text, Strings.ManagementConsole_IssueFailed,
                exception);
        }
    }

    /// <summary>Replaces either of the customer's keys, after a warning rather
    /// than quietly.</summary>
    void ReplaceKey(ManagementRole role)
    {
        IssuerCustomer customer = StoreCustomer();
        if (customer is null)
            return;
        // The role picks which button's text titles the confirmation.
        RendarenButton button = role == ManagementRole.Issuer ? replaceIssuer : replaceAdministrator;
        // Replacing a key needs an explicit Yes, with No as the default.
        if (RendarenMessageBox.Show(FindForm(), Strings.ManagementConsole_ReplaceConfirm,
                button.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        // The new key is saved straight away, and the keys dialog then shows the resulting public
        // keys.
        Replace(ManagementIssuer.WithNewKey(customer, role));
        ShowKeys();
    }

    /// <summary>Shows the two public keys of the selected customer - the
    /// file's issuer key and the unlock administrator's.</summary>
    void ShowKeys()
    {
        IssuerCustomer customer = StoreCustomer();
        if (customer is null)
            return;
        using ManagementKeysDialog dialog = new(customer,
            Certificate?.Organisation ?? "RENDAREN");
        dialog.ShowDialog(FindForm());
    }

    /// <summary>Saves the whole store under a password of the operator's
    /// choosing.</summary>
    void Backup()
    {
        string password = Ask(backup.Text, Strings.ManagementConsole_BackupPassword);
        // Cancel, or a password of fewer than 12 characters, ends here without writing anything or
        // showing a message.
        if (password is null || password.Length < 12)
            return;
        using SaveFileDialog dialog = new()
        {
            Title = backup.Text,
            FileName = "rendaren-issuer.cpsissuer",
            Filter = Strings.ManagementConsole_BackupFilter
                + " (*.cpsissuer)|*.cpsissuer"
        };
        if (dialog.ShowDialog(FindForm()) is not DialogResult.OK)
            return;
        try
        {
            // `ManagementIssuer.Backup` produces the password-protected bytes of the whole store.
            File.WriteAllBytes(dialog.FileName, ManagementIssuer.Backup(data, password));
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException)
        {
            RendarenErrorDialog.Show(FindForm(), backup.Text,
                Strings.ManagementConsole_StoreUnwritable, exception);
        }
    }

    /// <summary>Replaces the organisation, customers and all, with what the
    /// backup holds - refused on a wrong password or a file that is not a
    /// backup.</summary>
    void Restore()
    {
        using OpenFileDialog dialog = new()
        {
            Title = restore.Text,
            Filter = Strings.ManagementConsole_BackupFilter
                + " (*.cpsissuer)|*.cpsissuer",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(FindForm()) is not DialogResult.OK
            || Ask(restore.Text, Strings.ManagementConsole_RestorePassword) is { } password == false)
            return;
        IssuerData restored = ManagementIssuer.Restore(
            File.ReadAllBytes(dialog.FileName), password);
        // Null means a wrong password or a file that is not a backup, and the current store is
        // left untouched.
        if (restored is null)
        {
            RendarenMessageBox.Show(FindForm(),
                Strings.ManagementConsole_RestoreRefused, restore.Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The restored store replaces everything and is saved over the file at `path` at once.
        data = restored;
        Save();
        ShowOrganisation();
        ShowCustomers();
    }

    /// <summary>
    /// Module ids that get a checkbox; any other locked module id belongs in `otherModules`.
    /// </summary>
    static readonly string[] Modules =
    [
        "rendaren.mmc", "rendaren.vendorhost", "rendaren.firmware", "rendaren.boot",
        "rendaren.storage", "rendaren.windows", "rendaren.network", "rendaren.admin",
        "rendaren.windowsupdate", "rendaren.winget", "rendaren.usb", "rendaren.bluetooth",
        "rendaren.msinfo", "rendaren.crash"
    ];

    /// <summary>
    /// Builds the resource key from the kind and the id with dots made underscores. For example,
    /// ("Module", "rendaren.usb") looks up "Module_rendaren_usb", and the id itself is used when
    /// there is no such entry.
    /// </summary>
    static string Label(string kind, string id) =>
        Strings.ResourceManager.GetString(kind + "_" + id.Replace('.', '_'),
            Strings.Culture) ?? id;
}
