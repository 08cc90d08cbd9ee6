/*
 * Builds the ribbon's tab list for the current page. Each tab carries its route and whether it is
 * active, and holds the buttons shown on it. A button's Command string is the name a screen
 * listens for. Tab texts and button group names go through the localizer, so one list serves every
 * language. The finished list is handed to PelbenorPluginManager.ProcessMenu before it is
 * returned, and a fresh list is built on every call.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Pelbenor.Components.Core;

namespace PelbenorWeb.App.Components.Layout;

/// <summary>
/// The ribbon: one tab per screen (its Url), with buttons whose Command the screen's toolbar
/// subscribes to through IRibbonTabEventBus.
/// </summary>
public static class RibbonMenus
{
    public static List<RibbonTabItem> Create(IStringLocalizer localizer, NavigationManager navigation)
    {
        var path = "/" + navigation.ToBaseRelativePath(navigation.Uri).Split('?')[0];
        RibbonTabItem Tab(string text, string url, params RibbonTabItem[] items)
        {
            // A tab is active only on an exact match, so on /data/compare the Compare tab is
            // active and Data is not.
            var tab = new RibbonTabItem { Text = localizer[text], Url = url, IsActive = path == url };
            tab.Items.AddRange(items);
            return tab;
        }
        // Buttons start inactive; only the status-bar toggle on the System tab is created active.
        RibbonTabItem Button(string group, string text, string icon, string command, bool active = false) => new() { GroupName = localizer[group], Text = localizer[text], Icon = icon, Command = command, IsActive = active };
        List<RibbonTabItem> items =
        [
            Tab("Status", "/"),
            Tab("Method", "/method",
                Button("MethodFile", "Apply", "fa-solid fa-check", "MethodApply"),
                Button("MethodFile", "Save", "fa-solid fa-save", "MethodSave"),
                Button("MethodFile", "SaveAs", "fa-solid fa-copy", "MethodSaveAs"),
                Button("MethodFile", "Add", "fa-solid fa-plus", "MethodAdd"),
                Button("MethodFile", "Delete", "fa-solid fa-trash", "MethodDelete"),
                Button("MethodFile", "Download", "fa-solid fa-download", "MethodDownload"),
                Button("MethodView", "Compare", "fa-solid fa-code-compare", "MethodCompare"),
                Button("MethodView", "Preview", "fa-solid fa-eye", "MethodPreview")),
            Tab("Sequence", "/sequence",
                Button("SeqFile", "Apply", "fa-solid fa-check", "SeqApply"),
                Button("SeqFile", "SaveAs", "fa-solid fa-copy", "SeqSaveAs"),
                Button("SeqFile", "Add", "fa-solid fa-plus", "SeqAdd"),
                Button("SeqFile", "Delete", "fa-solid fa-trash", "SeqDelete"),
                Button("SeqFile", "Download", "fa-solid fa-download", "SeqDownload"),
                Button("SeqRun", "Run", "fa-solid fa-play", "SeqRun")),
            Tab("Data", "/data"),
            Tab("Compare", "/data/compare"),
            Tab("History", "/history"),
            Tab("Report", "/report"),
            Tab("System", "/system",
                Button("View", "StatusBar", "fa-solid fa-bars-progress", "ShowStatusBar", true)),
        ];
        PelbenorPluginManager.ProcessMenu(items, localizer);
        return items;
    }
}
