/*
 * Builds the home catalog: theme choices, the topic filter, sidebar navigation and the tool card
 * grid with its recent list. Navigation buttons and dashboard category cards call SelectSection,
 * which stores the section and calls RefreshCatalog. RefreshCatalog reads the shared section, the
 * filter combo boxes, the view mode and settings, and rebuilds every card from scratch. Display
 * names resolve through module categories first, then the built-in catalog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using RENDAREN.Contracts;
using RENDAREN.Core;
using RENDAREN.Management;
using RENDAREN.UI.WinForms;

namespace RENDAREN.App;

public partial class MainForm : RendarenChromeForm
{
    /// <summary>
    /// The first three theme items are kept, and the rest are rebuilt from module theme providers
    /// and then JSON themes. Duplicate ids (case-insensitive) keep the first one seen, so a module
    /// theme wins over a JSON theme with the same id. The saved theme is reselected, falling back
    /// to item 0, and the flag is held during the rebuild before the theme is applied once.
    /// </summary>
    private void RefreshThemeOptions()
    {
        var selected = settings.Theme;
        updatingThemeOptions = true;
        while (themeMode.Items.Count > 3)
            themeMode.Items.RemoveAt(themeMode.Items.Count - 1);
        foreach (var theme in modules.OfType<IRendarenThemeProvider>()
            .SelectMany(provider => provider.Themes)
            .Concat(jsonThemes)
            .DistinctBy(theme => theme.Id, StringComparer.OrdinalIgnoreCase))
            themeMode.Items.Add(new ThemeOption(theme.Id, theme.Name, theme));
        var option = themeMode.Items.Cast<ThemeOption>()
            .FirstOrDefault(option => string.Equals(option.Id, selected, StringComparison.OrdinalIgnoreCase));
        themeMode.SelectedItem = option ?? themeMode.Items[0];
        updatingThemeOptions = false;
        ApplyTheme();
    }

    /// <summary>
    /// A tool with a group is filtered under its group key, and any other tool under its category.
    /// </summary>
    private static string TopicOf(ToolEntry tool) => !string.IsNullOrWhiteSpace(tool.Group)
        ? ToolGroups.Key(tool.Group) : tool.Category;

    /// <summary>
    /// Module-defined categories take precedence over the catalog's display names.
    /// </summary>
    private string DisplayName(string key) => moduleCategories.TryGetValue(key, out var category)
        ? category.Name : ToolCatalog.DisplayName(key);

    private string SectionName => section switch
    {
        StartSection => Strings.Nav_Start,
        FavoritesSection => Strings.Nav_Favorites,
        RecentSection => Strings.Nav_Recent,
        _ => DisplayName(section)
    };

    /// <summary>
    /// Rebuilds the topic list from the current tools, deduplicated and sorted by display text,
    /// with an "all topics" entry at index 0. The earlier selection is restored by key. If that key
    /// is gone, FindIndex gives -1 and the +1 lands on index 0.
    /// </summary>
    private void RefreshTopicFilter()
    {
        var selected = (topicFilter.SelectedItem as Choice)?.Key;
        var topics = Tools.Select(TopicOf)
            .Where(topic => !string.IsNullOrWhiteSpace(topic))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .Select(topic => new Choice(topic, DisplayName(topic)))
            .OrderBy(topic => topic.Text, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        topicFilter.BeginUpdate();
        topicFilter.Items.Clear();
        topicFilter.Items.Add(new Choice("", Strings.Filter_AllTopics));
        topicFilter.Items.AddRange(topics.Cast<object>().ToArray());
        var index = selected == null
            ? 0
            : Array.FindIndex(topics, topic => topic.Key == selected) + 1;
        topicFilter.SelectedIndex = index;
        topicFilter.EndUpdate();
    }

    /// <summary>
    /// Recreates the sidebar with the three fixed section buttons, a categories label, and one
    /// button per category present among tools. Built-in categories come first in their predefined
    /// order, and the rest follow sorted by display name. Each button's Tag holds its section key,
    /// which later marks the selected button.
    /// </summary>
    private void BuildNavigation()
    {
        // Disposing each control also removes it from the panel. The ToArray copy keeps that
        // removal from disturbing the loop.
        foreach (Control control in navigation.Controls.Cast<Control>().ToArray())
            control.Dispose();
        foreach (var (name, label, icon) in new[]
        {
            (StartSection, "⌂  " + Strings.Nav_Start, LineIcon.Overview),
            (FavoritesSection, "★  " + Strings.Nav_Favorites, LineIcon.Star),
            (RecentSection, "◷  " + Strings.Nav_Recent, LineIcon.History)
        })
        {
            var button = MakeButton(label, () => SelectSection(name));
            button.Width = P(218);
            button.Height = P(RendarenApplication.IsTerminal ? 18 : 42);
            button.Tag = name;
            if (button is NavigationButton appButton) appButton.Icon = icon;
            navigation.Controls.Add(button);
        }
        navigation.Controls.Add(new System.Windows.Forms.Label
        {
            Text = Strings.Nav_Categories,
            Width = P(205),
            Height = P(RendarenApplication.IsTerminal ? 24 : 44),
            Font = new Font("Segoe UI Semibold", 10.0f),
            Padding = Pad(16, RendarenApplication.IsTerminal ? 4 : 18, 0, 0)
        });
        var available = Tools.Select(tool => tool.Category)
            .Where(category => !string.IsNullOrWhiteSpace(category))
            .Distinct(StringComparer.CurrentCultureIgnoreCase).ToArray();
        var preferred = ToolCategories.BuiltIn;
        foreach (var category in preferred.Where(category => available.Contains(category, StringComparer.CurrentCultureIgnoreCase))
            .Concat(available.Where(category => !preferred.Contains(category, StringComparer.CurrentCultureIgnoreCase))
                .OrderBy(DisplayName, StringComparer.CurrentCultureIgnoreCase)))
        {
            var button = MakeButton(DisplayName(category), () => SelectSection(category));
            button.Width = P(218);
            button.Height = P(RendarenApplication.IsTerminal ? 18 : 42);
            button.Tag = category;
            if (button is NavigationButton appButton)
                appButton.IconProvider = size => SuiteIcons.Get(category, size);
            navigation.Controls.Add(button);
        }
        ApplyColors(navigation);
        navigation.BackColor = HasBrandBackground ? Color.Transparent : SuitePalette.For(dark).Canvas;
        // Section buttons take the panel color and are marked selected by comparing their Tag to
        // the current section. Labels become transparent over a brand background.
        foreach (Control child in navigation.Controls)
        {
            if (child is NavigationButton appButton)
            {
                appButton.BackColor = navigation.BackColor;
                appButton.Selected = appButton.Tag as string == section;
            }
            else if (HasBrandBackground)
            {
                child.BackColor = Color.Transparent;
            }
        }
        FitNavigationWidth();
    }

    /// <summary>
    /// Switches to the home tab and refreshes the catalog. The card scroll returns to the top,
    /// before and after the rebuild, only when the section actually changed, so reselecting the
    /// current section keeps the scroll position.
    /// </summary>
    private void SelectSection(string next)
    {
        var changed = section != next;
        section = next;
        tabs.SelectedTab = home;
        if (changed)
        {
            cards.AutoScrollPosition = Point.Empty;
        }
        RefreshCatalog();
        if (changed)
        {
            cards.AutoScrollPosition = Point.Empty;
        }
    }

    /// <summary>
    /// Rebuilds all cards and the recent list under suspended layout. Filters apply in turn: topic;
    /// availability, where index 1 keeps installed tools and higher indexes keep uninstalled ones;
    /// purpose, where the index minus one is the purpose value; then section, meaning favorites,
    /// recent ordered by last use, or one category. Simple mode trims every section except
    /// favorites and recent.
    /// </summary>
    private void RefreshCatalog()
    {
        if (cards is null)
        {
            return;
        }
        cards.SuspendLayout();
        recent.BeginUpdate();
        try
        {
            foreach (Control existing in cards.Controls.Cast<Control>().ToArray())
            {
                // Heading labels are created with their own Font, which is disposed right after
                // the label.
                var headingFont = existing.Tag as string == "heading" ? existing.Font : null;
                existing.Dispose();
                headingFont?.Dispose();
            }
            var filtered = Tools;
            if (topicFilter.SelectedItem is Choice topic && !string.IsNullOrEmpty(topic.Key))
                filtered = filtered.Where(t => string.Equals(TopicOf(t), topic.Key, StringComparison.CurrentCultureIgnoreCase));
            if (availabilityFilter.SelectedIndex > 0)
                filtered = filtered.Where(t => Availability(t).Installed == (availabilityFilter.SelectedIndex == 1));
            if (purposeFilter.SelectedIndex > 0)
                filtered = filtered.Where(t => (int)ToolCatalog.PurposeOf(t) == purposeFilter.SelectedIndex - 1);
            if (section == FavoritesSection)
                filtered = filtered.Where(t => settings.Favorites.Contains(t.Id));
            else if (section == RecentSection)
                filtered = filtered.Where(t => settings.Recent.ContainsKey(t.Id))
                    .OrderByDescending(t => settings.Recent[t.Id]);
            else if (section != StartSection)
                filtered = filtered.Where(t => t.Category == section);
            if (settings.SimpleMode && section is not FavoritesSection and not RecentSection)
                filtered = ToolCatalog.SimpleOnly(filtered);
            // The dashboard shows only on the start section with empty search, the first view
            // mode, and every filter at its first item or unset.
            var dashboardRecent = section == StartSection
                && search.TextLength == 0
                && viewMode.SelectedIndex == 0
                && topicFilter.SelectedIndex <= 0
                && availabilityFilter.SelectedIndex <= 0
                && purposeFilter.SelectedIndex <= 0;
            // The count is taken before the dashboard empties the filtered list, so it still
            // reports the matching tools while the dashboard is shown.
            var count = filtered.Count();
            catalogCount.Text = string.Format(Strings.Catalog_Count, count);
            recentSurface.Visible = dashboardRecent;
            // In dashboard mode row 2 gets 474 scaled pixels, or 67 percent in terminal mode, and
            // row 3 takes the remainder. Otherwise row 2 fills the space and row 3 collapses to 0.
            dashboard.RowStyles[2].SizeType = dashboardRecent && !RendarenApplication.IsTerminal ? SizeType.Absolute : SizeType.Percent;
            dashboard.RowStyles[2].Height = dashboardRecent
                ? (RendarenApplication.IsTerminal ? 67 : P(474)) : 100;
            dashboard.RowStyles[3].SizeType = dashboardRecent ? SizeType.Percent : SizeType.Absolute;
            dashboard.RowStyles[3].Height = dashboardRecent
                ? (RendarenApplication.IsTerminal ? 33 : 100) : 0;

            if (dashboardRecent)
            {
                cards.Controls.Add(new System.Windows.Forms.Label
                {
                    Text = Strings.Home_FrequentlyUsed,
                    Font = new Font(Font, FontStyle.Bold),
                    Height = P(30),
                    Tag = "heading"
                });
                // Frequently used shows up to five installed tools with the latest recorded use. A
                // tool never used sorts by the default value and can still fill a slot.
                foreach (var tool in Tools
                    .Where(t => Availability(t).Installed)
                    .OrderByDescending(t => settings.Recent.GetValueOrDefault(t.Id)).Take(5))
                {
                    var card = MakeCard(tool.Name, tool.Description, tool.Glyph, () => OpenTool(tool));
                    card.Compact = true;
                    card.IconProvider = size => ToolIcons.Get(tool, size) ?? SuiteIcons.Get(tool.Category, size);
                    card.ThemeTileId = tool.Id;                    card.Locked = IsLocked(tool);
                    card.Tag = "quick";
                    card.Height = P(RendarenApplication.IsTerminal ? 64 : 104);
                    card.Margin = Pad(0, 0, 8, 8);
                    card.FlatAppearance.BorderSize = 1;
                    cards.Controls.Add(card);
                }
                cards.Controls.Add(new System.Windows.Forms.Label
                {
                    Text = Strings.Nav_Categories,
                    Font = new Font(Font, FontStyle.Bold),
                    Height = P(32),
                    Tag = "heading",
                    Padding = Pad(0, 8, 0, 0)
                });
                foreach (var category in new[]
                {
                    ("system", "▣", Strings.CategoryCard_System),
                    ("devices", "▤", Strings.CategoryCard_Devices),
                    ("apps", "▦", Strings.CategoryCard_Apps),
                    ("network", "◎", Strings.CategoryCard_Network),
                    ("users", "♙", Strings.CategoryCard_Users),
                    ("security", "◇", Strings.CategoryCard_Security),
                    ("administration", "⚙", Strings.CategoryCard_Administration)
                })
                {
                    var card = MakeCard(DisplayName(category.Item1), category.Item3,
                        category.Item2, () => SelectSection(category.Item1));
                    card.ThemeTileId = category.Item1;
                    card.IconProvider = size => SuiteIcons.Get(category.Item1, size);
                    card.Height = P(RendarenApplication.IsTerminal ? 64 : 88);
                    card.Margin = Pad(0, 0, 8, 8);
                    card.FlatAppearance.BorderSize = 1;
                    cards.Controls.Add(card);
                }

                // One extra card is added per non-built-in category, drawn from its first tool.
                // The description comes from the module category when one is registered.
                foreach (var tool in Tools.Where(tool => !ToolCategories.IsBuiltIn(tool.Category))
                    .GroupBy(tool => tool.Category, StringComparer.CurrentCultureIgnoreCase)
                    .Select(group => group.First()))
                {
                    var found = moduleCategories.TryGetValue(tool.Category, out var extended);
                    var card = MakeCard(DisplayName(tool.Category),
                        found ? extended!.Description : tool.Description, tool.Glyph,
                        () => SelectSection(tool.Category));
                    card.ThemeTileId = tool.Category;
                    card.IconProvider = size => ToolIcons.Get(tool, size)
                        ?? SuiteIcons.Get(tool.Category, size);
                    card.Height = P(RendarenApplication.IsTerminal ? 64 : 88);
                    card.Margin = Pad(0, 0, 8, 8);
                    card.FlatAppearance.BorderSize = 1;
                    cards.Controls.Add(card);
                }
                // The dashboard replaces the normal tool grid, so the filtered list is emptied.
                filtered = Enumerable.Empty<ToolEntry>();
            }
            // View mode 2 sorts by provider and then name, and its badges show the provider.
            if (viewMode.SelectedIndex == 2)
            {
                filtered = filtered.OrderBy(ProviderLabel).ThenBy(t => t.Name);
            }
            foreach (var tool in filtered)
            {
                var availability = Availability(tool);
                var card = MakeCard(tool.Name + (settings.Favorites.Contains(tool.Id) ? "  ★" : ""), tool.Description, tool.Glyph, () => OpenTool(tool));
                card.ThemeTileId = tool.Id;
                card.Locked = IsLocked(tool);
                // The badge shows the availability detail when the tool is not installed, the
                // provider in view mode 2, or otherwise the purpose label. A tool RSAT can install
                // gets the install badge instead and keeps the detail in its accessible
                // description.
                card.Badge = !availability.Installed
                    ? availability.Detail
                    : viewMode.SelectedIndex == 2
                        ? ProviderLabel(tool)
                        : ToolCatalog.PurposeLabel(ToolCatalog.PurposeOf(tool));
                card.InstallationRequired = !availability.Installed
                    && RsatInstaller.ComponentFor(tool.Id) != null;
                if (card.InstallationRequired)
                {
                    card.Badge = RsatInstaller.BadgeFor(tool.Id);
                    card.AccessibleDescription = availability.Detail + ". " + card.Badge;
                }
                card.IconProvider = size => ToolIcons.Get(tool, size) ?? SuiteIcons.Get(tool.Category, size);
                card.Height = P(RendarenApplication.IsTerminal ? 72 : 156);
                card.Margin = Pad(4, 4, 8, 8);
                card.FlatAppearance.BorderSize = 1;
                var tileMenu = new ContextMenuStrip();
                tileMenu.Items.Add(Strings.Menu_ToggleFavorite, null, (_, _) => SetFavorite(tool));
                if (IsCustomTool(tool))
                    tileMenu.Items.Add(Strings.Menu_RemoveCustomTool, null, (_, _) => RemoveCustomTool(tool, true));
                RendarenMenuLayout.Apply(tileMenu, SuitePalette.For(dark));
                card.ContextMenuStrip = tileMenu;
                // Each card's menu is disposed with the card, because cards are recreated on every
                // refresh.
                card.Disposed += (_, _) => tileMenu.Dispose();
                cards.Controls.Add(card);
            }
            // The no-matches label appears only when nothing at all was added, so it never shows
            // alongside the dashboard cards.
            if (cards.Controls.Count == 0)
                cards.Controls.Add(new System.Windows.Forms.Label { Text = Strings.Catalog_NoMatches, AutoSize = true, Padding = Pad(12) });
            recent.Items.Clear();
            // Pinned tools come first, then the rest by last use. The limit is 20 or the pin
            // count, whichever is larger, so every pinned tool in the catalog fits.
            foreach (var tool in Tools.Where(t => settings.Recent.ContainsKey(t.Id) || settings.PinnedRecent.Contains(t.Id))
                .OrderByDescending(t => settings.PinnedRecent.Contains(t.Id))
                .ThenByDescending(t => settings.Recent.GetValueOrDefault(t.Id))
                .Take(Math.Max(20, settings.PinnedRecent.Count)))
            {
                // The first column stays blank. Last use shows in local short date and time ("g"),
                // and stays blank for a pinned tool that was never used.
                var item = new ListViewItem(["", tool.Name, ProviderLabel(tool), settings.Recent.TryGetValue(tool.Id, out var used) ? used.ToLocalTime().ToString("g") : ""]) { Tag = tool };
                recent.Items.Add(item);
            }
            status.Text = string.Format(Strings.Status_Summary, SectionName, Tools.Count(), modules.Count);
            ResizeCards();
            ApplyCatalogTheme();
        }
        finally
        {
            cards.ResumeLayout();
            recent.EndUpdate();
        }
    }
}
