using System.Drawing;
using RENDAREN.App.Hosting;
using RENDAREN.Cli;
using RENDAREN.Core;
using RENDAREN.Theming;
using Xunit;

namespace RENDAREN.App.Modules.Tests;

public sealed class HostingTests
{
    [Fact]
    public void Ad_center_and_iis_cards_open_their_views_with_the_answer_that_they_need_windows() => Ui.Run(() =>
    {
        using var form = Ui.Start();
        var tabs = Ui.Find<TabControl>(form, "tabs");

        form.OpenTool(ToolCatalog.All.Single(tool => tool.Id == "ad-center"));
        var adCenter = Assert.IsType<DsacView>(tabs.SelectedTab.Controls[0]);
        Assert.Equal(Strings.Availability_WindowsOnly, Ui.Find<Label>(adCenter, "status").Text);
        Assert.True(adCenter.CanClose());

        form.OpenTool(ToolCatalog.All.Single(tool => tool.Id == "iis"));
        var iis = Assert.IsType<IisManagerView>(tabs.SelectedTab.Controls[0]);
        Ui.Until(() => iis.StartupError is not null);
        Assert.Contains(Strings.Availability_WindowsOnly, iis.StartupError);
        Assert.Contains(Ui.All<Label>(iis), label => label.Visible && label.Text == Strings.IisManager_LoadFailed);
        Assert.Null(iis.HelperProcess);
    });

    [Fact]
    public void A_console_card_whose_console_is_not_there_says_so_and_opens_no_tab() => Ui.Run(() =>
    {
        var answers = new Answers();
        using var scope = RendarenExecution.Use(answers);
        using var form = Ui.Start();
        Ui.Find<TextBox>(form, "search").Text = "eventvwr";
        var card = Ui.All<ToolCard>(form).Single(card => card.ThemeTileId == "events");
        Assert.Equal(Strings.Availability_WindowsOnly, card.Badge);
        card.PerformClick();
        Assert.Equal([Strings.Availability_WindowsOnly], answers.Told);
        Assert.Equal("home", Ui.Find<TabControl>(form, "tabs").SelectedTab.Name);
    });

    [Fact]
    public void A_console_file_the_user_names_that_is_not_there_reaches_the_console_which_says_it_could_not_load_it() => Ui.Run(() =>
    {
        var answers = new Answers();
        using var scope = RendarenExecution.Use(answers);
        using var form = Ui.Start();
        var missing = Path.Combine(Path.GetTempPath(), "rendaren-" + Guid.NewGuid().ToString("N") + ".msc");
        form.OpenConsole(missing, "");
        Assert.StartsWith("Could not load " + missing, Assert.Single(answers.Told));
        Assert.Equal(Path.GetFileNameWithoutExtension(missing), Ui.Find<TabControl>(form, "tabs").SelectedTab.Text);
    });

    [Fact]
    public void A_missing_rsat_console_offers_its_component_and_a_declined_offer_installs_nothing() => Ui.Run(() =>
    {
        using var scope = RendarenExecution.Use(new Answers());
        using var form = Ui.Start();
        Ui.Find<TextBox>(form, "search").Text = "dnsmgmt";
        var card = Ui.All<ToolCard>(form).Single(card => card.ThemeTileId == "dns");
        Assert.Equal(RsatInstaller.BadgeFor("dns"), card.Badge);
        string? offer = null;
        Ui.OnForm<RsatInstallationDialog>(dialog =>
        {
            offer = string.Join("\n", Ui.All<Label>(dialog).Select(label => label.Text));
            dialog.Close();
        });
        card.PerformClick();
        Assert.Contains(string.Format(Strings.Rsat_Offer, card.Title), offer);
        Assert.NotEqual(Strings.Rsat_Installing, Ui.Find<Control>(form, "status").Text);
        Assert.Equal("home", Ui.Find<TabControl>(form, "tabs").SelectedTab.Name);
    });

    [Fact]
    public void A_control_panel_card_shows_in_its_tab_what_the_control_panel_window_shows() => Ui.Run(() =>
    {
        var power = ToolCatalog.All.Single(tool => tool.Id == "power");
        using var window = new RENDAREN.Windows.MainForm { InitialAddress = "shell:" + power.Target };
        window.Show();
        using var form = Ui.Start();
        form.OpenTool(power);
        var tab = Assert.IsType<RENDAREN.Windows.MainForm>(Ui.Find<TabControl>(form, "tabs").SelectedTab.Controls[0]);
        Assert.True(tab.Visible);
        Assert.Equal(Ui.Find<Label>(window, "status").Text, Ui.Find<Label>(tab, "status").Text);
    });

    [Fact]
    public void Native_pages_of_ad_center_take_grey_text_from_the_palette_and_keep_coloured_text()
    {
        var palette = ThemePalette.Dark;
        int grey = ColorTranslator.ToWin32(Color.FromArgb(0x80, 0x84, 0x80)), red = ColorTranslator.ToWin32(Color.Red);
        Assert.Equal(ColorTranslator.ToWin32(palette.Text), DsacNativeTheme.TextColor(grey, true, palette));
        Assert.Equal(ColorTranslator.ToWin32(palette.Muted), DsacNativeTheme.TextColor(grey, false, palette));
        Assert.Equal(red, DsacNativeTheme.TextColor(red, true, palette));
    }
}
