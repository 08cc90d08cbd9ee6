/*
 * Builds a settings form through a hand-written render tree with two labelled groups. The chroma
 * group holds a print switch, an auto or set-size radio, and width and height inputs in
 * millimetres. The result group holds a print switch, a decimal-places selector, and two runs of
 * switches under dividers. OnInitialized has to run before rendering, because it fills Decimals
 * and SetValueItems, which the select and the radio receive. Each helper wraps its output in a
 * region, so its inner sequence numbers restart at zero and only the region number has to differ
 * from its siblings.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core {
    public class ChromaSetting : ComponentBase {
        /// <summary>
        /// Each pair is a switch control name and the localizer key for its caption.
        /// BuildResultGroup renders one half-width column per entry in array order, so reordering
        /// the entries reorders the switches on screen.
        /// </summary>
        private static readonly (string CtrlName, string TextKey)[] ResultInfoSwitches = {
            ("checkResultCompound", "ResultCompound"),
            ("checkResultChannel", "ResultChannel"),
            ("checkResultRT", "ResultRT"),
            ("checkResultArea", "ResultArea"),
            ("checkResultHeight", "ResultHeight"),
            ("checkResultRawCon", "ResultRawCon"),
            ("checkResultNormalCon", "ResultNormalCon"),
            ("checkResolution", "Resolution"),
            ("checkNeff", "Neff"),
            ("checkSNR", "SNR")
        };

        /// <summary>
        /// These pairs work the same way as ResultInfoSwitches and render after the ResultFilter
        /// divider.
        /// </summary>
        private static readonly (string CtrlName, string TextKey)[] ResultFilterSwitches = {
            ("checkShowUnCalib", "ShowUnCalib"),
            ("checkShowUnknown", "ShowUnknown"),
            ("checkShowGroup", "ShowGroup"),
            ("checkHideZeroCpd", "HideZeroCpd")
        };

        /// <summary>
        /// NotNull tells nullable analysis that this list is not null; it is only assigned in
        /// OnInitialized.
        /// </summary>
        [NotNull]
        private List<SelectedItem> SetValueItems { get; set; }
        private IEnumerable<SelectedItem> Decimals { get; set; }
        [Inject] private IStringLocalizer<ChromaSetting> Localizer { get; set; }
        protected override void OnInitialized() {
            base.OnInitialized();
            // Each description of HistoryDataDecimal, looked up with the default ViewState,
            // becomes both the text and the value of an item. ToArray reads the descriptions once,
            // but Select stays lazy, so each enumeration of Decimals creates new SelectedItem
            // objects.
            Decimals = EnumExtension.GetDescs<HistoryDataDecimal>(default(ViewState)).ToArray().Select(a => {
                return new SelectedItem(a, a);
            });
            // The values are radio option names and the texts are localized once here, so they
            // keep the culture in force at initialization.
            SetValueItems = new List<SelectedItem>() {
                 new SelectedItem{ Text = Localizer["Auto"], Value = "radioPlotAutoSize" },
                 new SelectedItem{ Text = Localizer["SetValue"], Value = "radioPlotSetSize" }
            };
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder) {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "chroma-setting");
            builder.OpenComponent<PelbenorGroup>(2);
            builder.AddAttribute(3, "Text", Localize("GroupChroma"));
            // Casting the method group to RenderFragment lets the group component call it later
            // with its own builder, whose sequence numbers start fresh.
            builder.AddAttribute(4, "ChildContent", (RenderFragment)BuildChromaGroup);
            builder.CloseComponent();
            builder.OpenComponent<PelbenorGroup>(5);
            builder.AddAttribute(6, "Text", Localize("GroupResult"));
            builder.AddAttribute(7, "ChildContent", (RenderFragment)BuildResultGroup);
            builder.CloseComponent();
            builder.CloseElement();
        }

        private void BuildChromaGroup(RenderTreeBuilder builder) {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row g-2");
            AddPanelColumn(builder, 2, "col-12", panel => {
                AddSwitch(panel, 0, "checkPlot", "PrintText");
            });
            AddPanelColumn(builder, 3, "col-6", panel => {
                // With a null control name and a null class, AddLabel emits only the Text
                // attribute, here a non-breaking space.
                AddLabel(panel, 0, null, "\u00A0", null);
                panel.OpenComponent<PelbenorRadio>(1);
                panel.AddAttribute(2, "CtrlName", "radioPlotSizeMode");
                panel.AddAttribute(3, "RadioValueList", SetValueItems);
                panel.AddAttribute(4, "WinformMode", true);
                panel.AddAttribute(5, "class", "ms-5");
                panel.CloseComponent();
            });
            AddPanelColumn(builder, 4, "col-6", panel => {
                // The width label, input and unit share the name textPlotWidth as their prefix;
                // the height trio below follows the same pattern.
                AddLabel(panel, 0, "textPlotWidth", Localize("Width"), "w-auto mx-2");
                AddParameters(panel, 1, "textPlotWidth");
                AddLabel(panel, 2, "textPlotWidthUnit", "mm", "w-auto");
                AddLabel(panel, 3, "textPlotHeight", Localize("Height"), "w-auto mx-2");
                AddParameters(panel, 4, "textPlotHeight");
                AddLabel(panel, 5, "textPlotHeightUnit", "mm", "w-auto mx-2");
            });
            builder.CloseElement();
        }

        private void BuildResultGroup(RenderTreeBuilder builder) {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row g-2");
            AddSwitchColumn(builder, 2, "checkResult", "PrintResultText");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "col-6 d-flex");
            AddLabel(builder, 5, "comboDecimal", Localize("DecimalNum"), null);
            builder.OpenComponent<PelbenorSelect>(6);
            builder.AddAttribute(7, "CtrlName", "comboDecimal");
            builder.AddAttribute(8, "Items", Decimals);
            builder.CloseComponent();
            builder.CloseElement();
            AddDividerColumn(builder, 9, "ResultInfo");
            // Every iteration passes sequence 10, the usual pattern inside loops, and each region
            // keeps the inner numbers of its switch apart from the others.
            foreach (var item in ResultInfoSwitches) {
                AddSwitchColumn(builder, 10, item.CtrlName, item.TextKey);
            }
            AddDividerColumn(builder, 11, "ResultFilter");
            foreach (var item in ResultFilterSwitches) {
                AddSwitchColumn(builder, 12, item.CtrlName, item.TextKey);
            }
            builder.CloseElement();
        }

        /// <summary>
        /// The localizer indexer returns a LocalizedString, which converts implicitly to string.
        /// </summary>
        private string Localize(string key) => Localizer[key];

        /// <summary>
        /// This helper is static because it only writes to the builder. The content fragment is
        /// handed to the panel as ChildContent, so it runs later against the panel's own builder.
        /// </summary>
        private static void AddPanelColumn(RenderTreeBuilder builder, int sequence, string cssClass, RenderFragment content) {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", cssClass);
            builder.OpenComponent<PelbenorPanel>(2);
            builder.AddAttribute(3, "ChildContent", content);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Every switch rendered this way takes half the row through col-6, so two switches fit on
        /// each line.
        /// </summary>
        private void AddSwitchColumn(RenderTreeBuilder builder, int sequence, string ctrlName, string textKey) {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "col-6");
            AddSwitch(builder, 2, ctrlName, textKey);
            builder.CloseElement();
            builder.CloseRegion();
        }

        private void AddSwitch(RenderTreeBuilder builder, int sequence, string ctrlName, string textKey) {
            builder.OpenRegion(sequence);
            builder.OpenComponent<PelbenorSwitch>(0);
            builder.AddAttribute(1, "CtrlName", ctrlName);
            builder.AddAttribute(2, "Text", Localize(textKey));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        private void AddDividerColumn(RenderTreeBuilder builder, int sequence, string textKey) {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "col-12");
            builder.OpenComponent<Divider>(2);
            builder.AddAttribute(3, "Text", Localize(textKey));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Both ctrlName and cssClass are optional: null skips that attribute so the label keeps
        /// its own default, while Text at sequence 2 is always set.
        /// </summary>
        private static void AddLabel(RenderTreeBuilder builder, int sequence, string ctrlName, string text, string cssClass) {
            builder.OpenRegion(sequence);
            builder.OpenComponent<PelbenorLabel>(0);
            if (ctrlName != null) {
                builder.AddAttribute(1, "CtrlName", ctrlName);
            }
            builder.AddAttribute(2, "Text", text);
            if (cssClass != null) {
                builder.AddAttribute(3, "class", cssClass);
            }
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// The input is bound as BindingType.Double; it is used here only for the plot width and
        /// height.
        /// </summary>
        private static void AddParameters(RenderTreeBuilder builder, int sequence, string ctrlName) {
            builder.OpenRegion(sequence);
            builder.OpenComponent<PelbenorParameters>(0);
            builder.AddAttribute(1, "CtrlName", ctrlName);
            builder.AddAttribute(2, "BindingType", BindingType.Double);
            builder.CloseComponent();
            builder.CloseRegion();
        }
    }
}
