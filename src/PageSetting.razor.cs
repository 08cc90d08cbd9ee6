/*
 * Builds two lists of options once, when the component initializes, each pairing a localized label
 * with a fixed value string.
 */
using System.Diagnostics.CodeAnalysis;
using BootstrapBlazor.Components;

namespace Pelbenor.Components.Core;

public partial class PageSetting
{
    /// <summary>
    /// Nullable analysis treats this as non-null because OnInitialized assigns it before any render
    /// reads it.
    /// </summary>
    [NotNull]
    private List<SelectedItem>? PageDirectionItems { get; set; }

    [NotNull]
    private List<SelectedItem>? SignalItems { get; set; }

    protected override void OnInitialized()
    {
        base.OnInitialized();

        PageDirectionItems =
        [
            new () { Text = Localizer["Vertical"], Value = "radioVertical" },
            new () { Text = Localizer["Lateral"], Value = "radioLateral" }
        ];

        // Each label is looked up through Localizer, while the value string does not change with
        // the language.
        SignalItems =
        [
            new () { Text = Localizer["All"], Value = "radioSignalAll" },
            new () { Text = Localizer["Single"], Value = "radioSignalSingle" }
        ];
    }
}
