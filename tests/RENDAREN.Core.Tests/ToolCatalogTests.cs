/*
 * Checks the static ToolCatalog: its size and unique ids, that each entry has texts and is found
 * by searching its own name, that group ids map to display names, and how the tool kinds split
 * between the app's modules.
 */
using RENDAREN.Core;
using Xunit;

namespace RENDAREN.Core.Tests;

public class ToolCatalogTests
{
    [Fact]
    public void All_lists_every_tool_with_its_texts_and_search_finds_each()
    {
        // Both counts are 104, so no two tools share an id; adding a tool means raising both
        // numbers.
        Assert.Equal(104, ToolCatalog.All.Count);
        Assert.Equal(104, ToolCatalog.All.Select(t => t.Id).Distinct().Count());
        foreach (var tool in ToolCatalog.All)
        {
            Assert.NotEmpty(tool.Name);
            Assert.NotEmpty(tool.Description);
            Assert.True(ToolCatalog.Matches(tool, tool.Name), tool.Id);
            // A non-empty group must have a display name that differs from its id.
            if (tool.Group.Length > 0) Assert.NotEqual(tool.Group, ToolCatalog.DisplayName(tool.Group));
            Assert.NotEmpty(ToolCatalog.InView(tool, simple: true).Name);
        }
    }

    [Fact]
    public void Base_tools_keep_the_group_they_were_given()
    {
        string Group(string id) => ToolCatalog.All.Single(t => t.Id == id).Group;
        Assert.Equal(("hardware-printing", "diagnostics", "troubleshooting", "troubleshooting"),
            (Group("display"), Group("system-history"), Group("health"), Group("check-storage")));
        Assert.Equal(("windows-maintenance", "diagnostics"), (Group("power"), Group("services")));
    }

    [Fact]
    public void Search_needs_every_word_across_texts_and_keywords()
    {
        var dhcp = ToolCatalog.All.Single(t => t.Id == "dhcp");
        // Search ignores case and the surrounding tabs and spaces; each word must appear somewhere
        // in the tool's texts or keywords.
        Assert.True(ToolCatalog.Matches(dhcp, " \tLEASE dhcpmgmt.msc\t"));
        Assert.True(ToolCatalog.Matches(dhcp, "rsat manage"));
        // lease matches but printer does not, and every word is required, so the result is false.
        Assert.False(ToolCatalog.Matches(dhcp, "lease printer"));
    }

    [Fact]
    public void App_modules_own_the_catalog_kinds_they_launch()
    {
        string[] Ids(Func<ToolEntry, bool> owns) => ToolCatalog.All.Where(owns).Select(t => t.Id).ToArray();
        // Console and Device kinds go to mmc, and Builtin and External go to windows. The mmc list
        // has 39 entries, the two lists must not overlap, and task-manager belongs to neither.
        var mmc = Ids(t => t.Kind is ToolKind.Console or ToolKind.Device);
        var windows = Ids(t => t.Kind is ToolKind.Builtin or ToolKind.External);
        Assert.Equal(39, mmc.Length);
        Assert.Contains("services", mmc);
        Assert.Contains("iis", mmc);
        Assert.Contains("control", windows);
        Assert.Contains("internet", windows);
        Assert.DoesNotContain("task-manager", mmc.Concat(windows));
        Assert.Empty(mmc.Intersect(windows));
    }
}
