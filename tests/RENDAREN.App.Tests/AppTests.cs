using RENDAREN.App;
using RENDAREN.Contracts;
using RENDAREN.Core;
using RENDAREN.Theming;
using Xunit;

namespace RENDAREN.App.Tests;

[CollectionDefinition("app", DisableParallelization = true)]
public sealed class AppCollection;

// Each test starts the main window as Program does, with its settings in a folder of its own, on an STA thread under xvfb-run.
[Collection("app")]
public sealed class AppTests : IDisposable
{
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rendaren-app-" + Guid.NewGuid().ToString("N"))).FullName;

    public AppTests() => Environment.SetEnvironmentVariable("RENDAREN_SETTINGS_PATH", Path.Combine(dir, "settings.json"));

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("RENDAREN_SETTINGS_PATH", null);
        Directory.Delete(dir, true);
    }

    private static void OnSta(Action work) => StaThread.Run(work);

    private static MainForm Start(params IRendarenModule[] extra)
    {
        var form = new MainForm(UserSettings.Load());
        _ = form.Handle;
        Program.Register(form);
        foreach (var module in extra) form.RegisterModule(module);
        form.Show();
        Application.DoEvents();
        return form;
    }

    private static T Find<T>(Control root, string name) where T : Control => (T)root.Controls.Find(name, true).Single();

    private static ToolCard[] Cards(MainForm form) => Find<Control>(form, "cards").Controls.OfType<ToolCard>().ToArray();

    private static void Until(Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!done() && DateTime.UtcNow < deadline) { Application.DoEvents(); Thread.Sleep(20); }
    }

    [Fact]
    public void StartsToTheHomePageWithTheCategories() => OnSta(() =>
    {
        using var form = Start();
        Assert.Equal("home", Find<TabControl>(form, "tabs").SelectedTab.Name);
        Assert.Equal(ToolCategories.BuiltIn, Cards(form).Where(card => card.Tag as string != "quick").Select(card => card.ThemeTileId).Where(ToolCategories.BuiltIn.Contains));
        Assert.NotEqual("", Find<Label>(form, "greeting").Text);
    });

    [Fact]
    public void SearchAndFiltersNarrowTheCatalogAndWindowsToolsSayTheyAreMissing() => OnSta(() =>
    {
        using var form = Start(new TestModule());
        Find<TextBox>(form, "search").Text = "printer default";
        var found = Assert.Single(Cards(form), card => card.ThemeTileId == "printers-settings");
        Assert.Equal(Strings.Availability_WindowsOnly, found.Badge);
        Find<TextBox>(form, "search").Text = "";

        var topic = Find<ComboBox>(form, "topicFilter");
        topic.SelectedItem = topic.Items.Cast<object>().Single(item => item.ToString() == ToolCatalog.DisplayName("active-directory"));
        Assert.NotEmpty(Cards(form));
        Assert.All(Cards(form), card => Assert.Equal("active-directory", ToolCatalog.All.Single(tool => tool.Id == card.ThemeTileId).Group));
        topic.SelectedIndex = 0;

        Find<ComboBox>(form, "purposeFilter").SelectedIndex = 1 + (int)ToolPurpose.Check;
        Assert.All(Cards(form), card => Assert.NotEqual("services", card.ThemeTileId));
        Assert.Contains(Cards(form), card => card.ThemeTileId == "events");
        Find<ComboBox>(form, "purposeFilter").SelectedIndex = 0;

        var availability = Find<ComboBox>(form, "availabilityFilter");
        availability.SelectedIndex = 1;
        Assert.Contains(Cards(form), card => card.ThemeTileId == "test-tool");
        Assert.All(Cards(form), card => Assert.NotEqual(Strings.Availability_WindowsOnly, card.Badge));
        availability.SelectedIndex = 2;
        Assert.DoesNotContain(Cards(form), card => card.ThemeTileId == "test-tool");
    });

    [Fact]
    public void AModuleShowsItsOwnCategoryOnTheHomePage() => OnSta(() =>
    {
        using var form = Start(new LabModule());
        var card = Assert.Single(Cards(form), card => card.ThemeTileId == "lab");
        Assert.Equal("Lab", card.Title);
        Assert.Equal("Tools of the lab", card.Description);
    });

    [Fact]
    public void FavouritesRecentAndPinsAreKeptInTheSettings() => OnSta(() =>
    {
        using (var form = Start(new TestModule()))
        {
            Find<TextBox>(form, "search").Text = "firewall advanced security";
            Cards(form).Single().ContextMenuStrip!.Items[0].PerformClick();
            Assert.Contains("★", Cards(form).Single().Title);
            var tool = new ToolEntry("test-tool", "Test tool", "system", "", "⚙", ToolKind.Diagnostic, "test-tool");
            form.OpenTool(tool);
            Assert.Equal("Test tool", Find<TabControl>(form, "tabs").SelectedTab.Text);
            form.ToggleRecentPin(tool);
        }
        var settings = UserSettings.Load();
        Assert.Contains("firewall", settings.Favorites);
        Assert.Contains("test-tool", settings.Recent.Keys);
        Assert.Contains("test-tool", settings.PinnedRecent);
    });

    [Fact]
    public void CardsOfTheJoinedToolPartsOpenTheirViewsAsTabs() => OnSta(() =>
    {
        using var form = Start();
        foreach (var (id, view) in new[] { ("boot-editor", "BootView"), ("usb", "UsbView"), ("check-storage", "AdminView"), ("display", "DisplayView") })
        {
            form.OpenTool(new ToolEntry(id, id, "system", "", "", ToolKind.Diagnostic, id));
            Assert.Equal(id, Find<TabControl>(form, "tabs").SelectedTab.Text);
            Assert.Equal(view, Find<TabControl>(form, "tabs").SelectedTab.Controls[0].GetType().Name);
        }
    });

    [Fact]
    public void ThemeSwitchesBetweenLightDarkAndJsonThemes() => OnSta(() =>
    {
        Directory.CreateDirectory(Path.Combine(dir, "Themes"));
        File.WriteAllText(Path.Combine(dir, "Themes", "ocean.json"), """{ "id": "com.example.ocean", "name": "Ocean", "colors": { "canvas": "#0000FF" } }""");
        File.WriteAllText(Path.Combine(dir, "Themes", "broken.json"), "{ }");
        using var form = Start();
        var theme = Find<ComboBox>(form, "themeMode");
        theme.SelectedItem = theme.Items.Cast<object>().Single(item => item.ToString() == "Dark");
        Assert.Equal(ThemePalette.Dark.Canvas.ToArgb(), form.BackColor.ToArgb());
        Assert.Equal("Dark", UserSettings.Load().Theme);
        theme.SelectedItem = theme.Items.Cast<object>().Single(item => item.ToString() == "Light");
        Assert.Equal(ThemePalette.Light.Canvas.ToArgb(), form.BackColor.ToArgb());

        form.LoadJsonThemes(Path.Combine(dir, "Themes"));
        theme.SelectedItem = theme.Items.Cast<object>().Single(item => item.ToString() == "Ocean");
        Assert.Equal(System.Drawing.Color.Blue.ToArgb(), form.BackColor.ToArgb());
        Assert.Equal("com.example.ocean", UserSettings.Load().Theme);
        Assert.Contains("broken.json: " + Strings.Theme_Invalid, form.ModulesReport());
    });

    [Fact]
    public void AboutShowsTheLicenceAndModulesReportRefusedExtensions() => OnSta(() =>
    {
        using (var about = new AboutDialog(["Test module"], false))
            Assert.Equal(Strings.License_Personal, Find<Label>(about, "aboutLicenseInfo").Text);

        var modules = Path.Combine(dir, "Modules");
        foreach (var (folder, manifest) in new[] { ("a", """{"Id":"rendaren.x","Assembly":"x.dll","Type":"X"}"""),
            ("b", """{"Id":"x","Assembly":"../b.dll","Type":"X"}"""), ("c", """{"Id":"x"}""") })
        {
            Directory.CreateDirectory(Path.Combine(modules, folder));
            File.WriteAllText(Path.Combine(modules, folder, "module.json"), manifest);
        }
        using var form = Start();
        form.LoadExtensionModules(modules);
        var report = form.ModulesReport();
        Assert.Contains("a: " + string.Format(Strings.Plugin_ReservedId, "rendaren.x"), report);
        Assert.Contains("b: " + Strings.Plugin_AssemblyOutside, report);
        Assert.Contains("c: " + Strings.Plugin_ManifestIncomplete, report);
    });

    [Fact]
    public void ANetworkDiagnosisSavedInAReportOpensInItsToolWhateverTheSearch() => OnSta(() =>
    {
        var file = Path.Combine(dir, "pc.cpsnetwork");
        new RENDAREN.Network.NetworkDiagnostics(DateTimeOffset.UtcNow, "pc", false, [], [], 0, [], new(false, 0, 0, null, []), [], [], null, null, []).Save(file);
        var data = System.Text.Json.JsonDocument.Parse(File.ReadAllText(file)).RootElement.Clone();
        new RENDAREN.MSInfo.InformationReport("pc", DateTimeOffset.UtcNow, [])
        {
            Snapshots = [new("network", "Network", ".cpsnetwork", "diagnostics", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, data, null)]
        }.Save(Path.Combine(dir, "pc.cpsinfo"));
        RENDAREN.MSInfo.InformationReport.Load(Path.Combine(dir, "pc.cpsinfo")).Snapshots.Single().Export(file);

        using var form = Start();
        Find<TextBox>(form, "search").Text = "printer default";
        Assert.True(form.OpenDiagnostic("diagnostics", file, "RENDARENInfo · pc"));
    });

    [Fact]
    public void ServerConnectionDialogSaysWhenNoServiceAnswers() => OnSta(() =>
    {
        using var dialog = new ServerConnectionDialog(false);
        dialog.Show();
        Until(() => Labels(dialog).Any(label => label.Text == Strings.Server_NoService));
        Assert.Contains(Labels(dialog), label => label.Text == Strings.Server_NoService);
    });

    private static IEnumerable<Label> Labels(Control root) =>
        root.Controls.Cast<Control>().SelectMany(child => (child is Label label ? [label] : Array.Empty<Label>()).Concat(Labels(child)));

    [Fact]
    public void AConsoleFileStartOpensHereWhenNoInstanceTakesIt()
    {
        var console = Path.Combine(dir, "disk.msc");
        File.WriteAllText(console, "");
        Assert.True(ConsoleForwarding.TryParse([console, "/computer=server"], out var path, out _));
        Assert.False(ConsoleForwarding.TryForward(path, ""));
    }

    [Fact]
    public void AConsoleFileStartedAfterGuiForwardsTheArgumentsThatFollowTheFile() => OnSta(() =>
    {
        var console = Path.Combine(dir, "view.msc");
        File.WriteAllText(console, "");
        using var form = Start();
        string? forwarded = null;
        ConsoleForwarding.Listen(form, (_, arguments) => forwarded = arguments);
        var exe = Path.Combine(AppContext.BaseDirectory, "RENDAREN.App.exe");
        using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", $"\"{exe}\" --gui \"{console}\" --trace") { UseShellExecute = false })!;
        Until(() => process.HasExited);
        if (!process.HasExited) process.Kill();
        Until(() => forwarded is not null);
        Assert.Equal("--trace", forwarded);
    });

    [Fact]
    public void LicenceGateBlocksARequiredDistribution()
    {
        var copy = Directory.CreateDirectory(Path.Combine(dir, "app")).FullName;
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory)) File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
        File.WriteAllText(Path.Combine(copy, "distribution.json"), """{ "licensing": { "mode": "required", "audience": "rendaren" } }""");
        var domain = AppDomain.CreateDomain("required", null, new AppDomainSetup { ApplicationBase = copy });
        try
        {
            domain.DoCallBack(Gate);
            Assert.Equal(Licensing.LicenseRuntime.StartupBlockedMessage(), domain.GetData("gate"));
        }
        finally { AppDomain.Unload(domain); }
        Assert.Null(Program.LicenceGate());
    }

    private static void Gate() => AppDomain.CurrentDomain.SetData("gate", Program.LicenceGate());

    private sealed class LabModule : IRendarenModule
    {
        public ModuleDescriptor Descriptor { get; } = new("lab.module", "Lab module", new Version(1, 0));
        public IReadOnlyList<ModuleTool> Tools { get; } = [new("lab-tool", "Lab tool", "lab", "A tool of the lab", "⚙")];
        public IReadOnlyList<ModuleCategory> Categories { get; } = [new("Lab", null, "Tools of the lab") { Id = "lab" }];
        public void Initialize(ModuleContext context) { }
        public IRendarenView CreateView(string toolId) => throw new NotSupportedException();
        public void Dispose() { }
    }

    private sealed class TestModule : IRendarenModule
    {
        public ModuleDescriptor Descriptor { get; } = new("test.module", "Test module", new Version(1, 0));
        public IReadOnlyList<ModuleTool> Tools { get; } = [new("test-tool", "Test tool", "system", "A tool of the test", "⚙")];
        public void Initialize(ModuleContext context) { }
        public IRendarenView CreateView(string toolId) => new View();
        public void Dispose() { }

        private sealed class View : UserControl, IRendarenView
        {
            public Control Content => this;
            public bool CanClose() => true;
        }
    }
}
