/*
 * Renders the settings form for two inlets, with a group for each inlet, writing the render tree
 * by hand instead of from markup. OnInitialized reads the user's display pressure unit and builds
 * localized option lists for injection mode and inlet temperature type. BuildRenderTree passes
 * each inlet's current mode, temperature type and gas-saver flags to BuildInlet, which picks which
 * panels to emit. The small static helpers each wrap one child component in its own render region.
 * Select and switch callbacks write back into the mode and flag fields, and the next render uses
 * the new values.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using System.Globalization;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace Pelbenor.Components.Core
{
    /// <summary>
    /// Holds only UI state: the selected modes and the two gas-saver flags per inlet. Every other
    /// value shown is addressed by a CtrlName string handed to child components.
    /// </summary>
    public class PelbenorInlet : PelbenorBindingComponentBase
    {
        [Inject] private IStringLocalizer<PelbenorInlet> Localizer { get; set; } = default!;

        /// <summary>
        /// Placeholder unit text and factor, used only until OnInitialized replaces them from the
        /// user configuration.
        /// </summary>
        string PresUnit { get; set; } = "kPa";
        /// <summary>
        /// A factor of 1 leaves pressure parameters unscaled until the configured unit is applied.
        /// </summary>
        double PresRate { get; set; } = 1;

        /// <summary>
        /// The selected injection mode decides which of the pulse, split-ratio, splitless and vent
        /// panels BuildInlet emits for that inlet.
        /// </summary>
        INJECT_MODE Inlet1Mode;
        INJECT_MODE Inlet2Mode;
        IEnumerable<SelectedItem> Inlet1Modes { get; set; }
        IEnumerable<SelectedItem> Inlet2Modes { get; set; }
        IEnumerable<SelectedItem> InletTempModes { get; set; }
        INLET_TEMP_TYPE Inlet1TempMode { get; set; }
        INLET_TEMP_TYPE Inlet2TempMode { get; set; }

        /// <summary>
        /// The first number is the inlet and the second is the gas-saver stage. Each flag drives a
        /// switch's bound value and enables or disables the time and flow fields next to it.
        /// </summary>
        bool SSL1GasSave1Enable { get; set; } = false;
        bool SSL1GasSave2Enable { get; set; } = false;
        bool SSL2GasSave1Enable { get; set; } = false;
        bool SSL2GasSave2Enable { get; set; } = false;

        protected override void OnInitialized()
        {
            base.OnInitialized();

            PresUnit = mConfig.UsrCfg.DisplayPresUnit.GetDescription(showIcon: true);
            // Converts 1 from kPa into the configured display unit. The result is passed as Rate
            // to every pressure parameter, so all of them share one scale factor.
            PresRate = UnitConverter.ChangekPa2Display(1, mConfig.UsrCfg.DisplayPresUnit, false);

            // The culture is read once here, so option text stays in the language active at
            // initialization.
            LanguageDef lan = CultureInfo.CurrentUICulture.ToLanguageDef();
            // Each option's value is the enum member name and its text is the localized
            // description. The change handlers depend on this, because Enum.Parse turns the name
            // back into the member.
            Inlet1Modes = Enum.GetValues<INJECT_MODE>().Select(a => new SelectedItem(a.ToString(), a.GetDescription(lan, showIcon: true)));
            Inlet2Modes = Enum.GetValues<INJECT_MODE>().Select(a => new SelectedItem(a.ToString(), a.GetDescription(lan, showIcon: true)));
            // Both inlets share this one temperature-type list.
            InletTempModes= Enum.GetValues<INLET_TEMP_TYPE>().Select(a => new SelectedItem(a.ToString(), a.GetDescription(lan, showIcon: true)));
        }
        /// <summary>
        /// Called by the inlet 1 mode select with the chosen option's value string.
        /// </summary>
        void Inlet1ModeChanged(string val)
        {
            try
            {
                // Enum.Parse throws on null or on a name that is not a member. The catch then only
                // logs, and Inlet1Mode keeps its previous value, so the panels shown stay the
                // same.
                Inlet1Mode = Enum.Parse<INJECT_MODE>(val);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }
        void Inlet2ModeChanged(string val)
        {
            try
            {
                Inlet2Mode = Enum.Parse<INJECT_MODE>(val);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }
        void Inlet1TempModeChanged(string val)
        {
            try
            {
                Inlet1TempMode = Enum.Parse<INLET_TEMP_TYPE>(val);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }
        void Inlet2TempModeChanged(string val)
        {
            try
            {
                Inlet2TempMode = Enum.Parse<INLET_TEMP_TYPE>(val);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }
        /// <summary>
        /// Nothing is rendered while MtdValues is null or marks an event list. Both inlet groups
        /// come from the same BuildInlet call, with different inlet numbers and state.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            if (MtdValues is not null && !MtdValues.IsEventList)
            {
                __builder.OpenElement(0, "div");
                __builder.AddAttribute(1, "class", "pelbenor-inlet");

                __builder.OpenComponent<PelbenorGroup>(2);
                __builder.AddAttribute(3, "CtrlName", "groupInlet1");
                __builder.AddAttribute(4, "Text", Localize("SSL1Title"));
                // The lambda reads the fields when the fragment runs, so each render gets that
                // moment's mode and flags. The setter lambdas let the switches write the flags
                // back.
                __builder.AddAttribute(5, "ChildContent", (RenderFragment)(b => BuildInlet(b, 1, Inlet1Mode, Inlet1Modes, Inlet1ModeChanged,
                    Inlet1TempMode, Inlet1TempModeChanged,
                    SSL1GasSave1Enable, v => SSL1GasSave1Enable = v,
                    SSL1GasSave2Enable, v => SSL1GasSave2Enable = v)));
                __builder.CloseComponent();

                __builder.OpenComponent<PelbenorGroup>(6);
                __builder.AddAttribute(7, "CtrlName", "groupInlet2");
                __builder.AddAttribute(8, "Text", Localize("SSL2Title"));
                __builder.AddAttribute(9, "ChildContent", (RenderFragment)(b => BuildInlet(b, 2, Inlet2Mode, Inlet2Modes, Inlet2ModeChanged,
                    Inlet2TempMode, Inlet2TempModeChanged,
                    SSL2GasSave1Enable, v => SSL2GasSave1Enable = v,
                    SSL2GasSave2Enable, v => SSL2GasSave2Enable = v)));
                __builder.CloseComponent();

                __builder.CloseElement();
            }
        }

        /// <summary>
        /// Builds one inlet's rows inside a "row g-2" div. The inlet number is folded into every
        /// CtrlName, so "Inlet1" and "Inlet2" controls stay apart. The mode and tempMode arguments
        /// are values from this render, and the conditional panels depend on them.
        /// </summary>
        private void BuildInlet(RenderTreeBuilder builder, int inlet, INJECT_MODE mode, IEnumerable<SelectedItem> modes, Action<string> modeChanged,
            INLET_TEMP_TYPE tempMode, Action<string> tempModeChanged,
            bool gasSave1Enable, Action<bool> gasSave1Changed,
            bool gasSave2Enable, Action<bool> gasSave2Changed)
        {
            // For example, inlet 2 gives "Inlet2", which yields names such as "checkInlet2On" and
            // "textInlet2Temp".
            string name = $"Inlet{inlet}";

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row g-2");

            Column(builder, 2, b => Panel(b, 0, $"panel{name}On", c =>
            {
                // Only inlet 2's on switch gets the "me-2" class. For inlet 1 the argument is
                // null, so no class attribute is added.
                Switch(c, 0, $"check{name}On", Localize("SSLSwitchText"), inlet == 2 ? "me-2" : null);
            }));

            Column(builder, 3, b => Panel(b, 0, $"panel{name}Temp", c =>
            {
                Switch(c, 0, $"check{name}Temp", Localize("SSLTempText"));
                Parameter(c, 1, $"text{name}Temp");
                // Same CtrlName as the previous parameter. This second instance is flagged
                // IsCurrentValue.
                Parameter(c, 2, $"text{name}Temp", isCurrentValue: true);
                Label(c, 3, $"label{name}Temp", "°C");
            }));

            Block(builder, 4, $"panel{name}Split", b =>
            {
                Column(b, 0, c => Divider(c, 0, Localize("SSLModeSet")));
                Column(b, 1, c => Panel(c, 0, $"panel{name}Mode", d =>
                {
                    Label(d, 0, $"label{inlet}", Localize("SSLMode"), "inlet-setting");
                    Select(d, 1, $"check{name}Split", modes, modeChanged);
                }));
                // Pulse rows appear for Pulse1 and Pulse2. Their pressure is scaled by PresRate
                // and labelled with PresUnit.
                if (mode == INJECT_MODE.Pulse1 || mode == INJECT_MODE.Pulse2)
                {
                    Column(b, 2, c => Panel(c, 0, $"panel{name}Pulse", d =>
                    {
                        Label(d, 0, "label23", Localize("SSLPulsePres"), "inlet-setting");
                        Parameter(d, 1, $"text{name}PulsePres", rate: PresRate);
                        Label(d, 2, "label20", PresUnit);
                        Label(d, 3, "label14", Localize("Until"), "at");
                        Parameter(d, 4, $"text{name}PulseTime");
                        Label(d, 5, "label12", "min");
                    }));
                }
                // The split ratio row appears for Auto and Pulse2. For example, Pulse2 shows both
                // the pulse row and the ratio row.
                if (mode == INJECT_MODE.Auto || mode == INJECT_MODE.Pulse2)
                {
                    Column(b, 3, c => Panel(c, 0, $"panel{name}Ratio", d =>
                    {
                        Label(d, 0, "label13", Localize("SSLSplit"), "inlet-setting");
                        Parameter(d, 1, $"text{name}Split");
                        Label(d, 2, $"label{name}Split", "：1");
                    }));
                }
                // Purge flow and time appear for Splitless, Pulse1 and Vent. Pulse1 therefore
                // shows the pulse and purge rows but no ratio.
                if (mode == INJECT_MODE.Splitless || mode == INJECT_MODE.Pulse1 || mode == INJECT_MODE.Vent)
                {
                    Column(b, 4, c => Panel(c, 0, $"panel{name}Splitless", d =>
                    {
                        Label(d, 0, "label9", Localize("SSLPurgeFlow"), "inlet-setting");
                        Parameter(d, 1, $"text{name}SplitFlow");
                        Label(d, 2, "label8", "sccm");
                        Label(d, 3, "label11", Localize("At"), "at");
                        Parameter(d, 4, $"text{name}PurgeTime");
                        Label(d, 5, "label10", "min");
                    }));
                }
            });

            // Vent is the only mode that adds this second block, with vent flow, pressure and
            // time, after the split block.
            if (mode == INJECT_MODE.Vent)
            {
                Block(builder, 5, $"panel{name}Vent", b =>
                {
                    Column(b, 0, c => Panel(c, 0, null, d =>
                    {
                        Label(d, 0, $"label{name}Vent", Localize("Vent"), "inlet-setting");
                        Parameter(d, 1, $"text{name}VentFlow");
                        Label(d, 2, $"label{name}VentFlow", "sccm", "at");
                        Parameter(d, 3, $"text{name}VentPres", rate: PresRate);
                        Label(d, 4, $"label{name}VentPres", PresUnit);
                    }));
                    Column(b, 1, c => Panel(c, 0, null, d =>
                    {
                        Label(d, 0, $"label{name}VentTime", Localize("Time"), "inlet-setting");
                        Parameter(d, 1, $"text{name}VentTime");
                        Label(d, 2, $"label{name}VentTime2", "min");
                    }));
                });
            }

            // The block is built with Visible set to false, so its temperature-mode select and
            // table are emitted but rendered as hidden.
            Block(builder, 6, $"panel{name}COC", b =>
            {
                Column(b, 0, c => Divider(c, 0, Localize("SSLTempRamp")));
                Column(b, 1, c => Panel(c, 0, $"panel{name}TempMode", d =>
                {
                    Label(d, 0, $"label{name}TempMode", Localize("SSLTempMode"), "inlet-setting");
                    Select(d, 1, $"combo{name}TempMode", InletTempModes, tempModeChanged);
                }));

                // The injection temperature table is emitted only for TableRamp. It uses a fixed
                // sequence so the diff stays stable whether or not it is present.
                if (tempMode == INLET_TEMP_TYPE.TableRamp)
                {
                    Column(b, 2, c =>
                    {
                        c.OpenComponent<PelbenorMethodTable>(0);
                        c.AddAttribute(1, "TableType", TableType.InjectTemp);
                        c.AddAttribute(2, "CtrlName", $"Grid{name}Temp");
                        c.CloseComponent();
                    });
                }
            }, visible: false);

            Column(builder, 7, b => Panel(b, 0, $"panel{name}Septum", c =>
            {
                Switch(c, 0, $"check{name}Septum", Localize("SSLSeptumText"));
                Parameter(c, 1, $"text{name}Septum");
                Parameter(c, 2, $"text{name}Septum", isCurrentValue: true);
                Label(c, 3, $"label{name}Septum", "sccm");
            }));

            // Visible is false, so the cooler controls are emitted but hidden.
            Column(builder, 8, b => Panel(b, 0, $"panel{name}Cooler", c =>
            {
                Switch(c, 0, $"check{name}Cooler", Localize("Cooler"));
                Parameter(c, 1, $"text{name}Cooler");
                Label(c, 2, $"label{name}CoolerTemp", "°C", "at");
                Label(c, 3, $"label{name}Cooler", Localize("StartCool"));
            }, visible: false));

            Column(builder, 9, b => Divider(b, 0, Localize("SSLGasSave")));

            Column(builder, 10, b => Panel(b, 0, null, c =>
            {
                // Passing both the value and a setter makes this switch two-way. Toggling it
                // writes the flag and re-renders the row with the new enable state.
                Switch(c, 0, $"check{name}GasSaveOn", Localize("SSLGasSave1"), value: gasSave1Enable, valueChanged: gasSave1Changed);
                // When the flag is false, the time and flow fields and their labels are disabled
                // rather than removed.
                Parameter(c, 1, $"text{name}GasSaveTime", enable: gasSave1Enable);
                Label(c, 2, $"label{name}GasSaveTime", Localize("minAfter"), "me-2", gasSave1Enable);
                Parameter(c, 3, $"text{name}GasSaveFlow", enable: gasSave1Enable);
                Label(c, 4, "label43", "sccm", enable: gasSave1Enable);
            }));

            Column(builder, 11, b => Panel(b, 0, $"panel{name}SaveCheck2", c =>
            {
                Switch(c, 0, $"check{name}GasSaveOn2", Localize("SSLGasSave2"), value: gasSave2Enable, valueChanged: gasSave2Changed);
                Parameter(c, 1, $"text{name}GasSaveTime2", enable: gasSave2Enable);
                Label(c, 2, $"label{name}GasSaveTime2", Localize("minAfter"), "me-2", gasSave2Enable);
                Parameter(c, 3, $"text{name}GasSaveFlow2", enable: gasSave2Enable);
                Label(c, 4, "label48", "sccm", enable: gasSave2Enable);
            }));

            builder.CloseElement();
        }

        /// <summary>
        /// Uses the LocalizedString's implicit string conversion. A key with no resource comes back
        /// as the key itself.
        /// </summary>
        private string Localize(string key) => Localizer[key];

        /// <summary>
        /// Wraps content in a full-width "col-12" div.
        /// </summary>
        private static void Column(RenderTreeBuilder builder, int sequence, RenderFragment content)
        {
            // Each helper opens its own region. Its inner sequence numbers then restart at 0, and
            // callers only need distinct constant sequences at each call site. Reused or varying
            // numbers would confuse the renderer's diff.
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "col-12");
            builder.AddContent(2, content);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Optional arguments left null are not sent at all, so PelbenorPanel keeps its own
        /// defaults for CtrlName and Visible.
        /// </summary>
        private static void Panel(RenderTreeBuilder builder, int sequence, string? ctrlName, RenderFragment content, bool? visible = null)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<PelbenorPanel>(0);
            if (ctrlName is not null)
            {
                builder.AddAttribute(1, "CtrlName", ctrlName);
            }
            if (visible.HasValue)
            {
                builder.AddAttribute(2, "Visible", visible.Value);
            }
            builder.AddAttribute(3, "ChildContent", content);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Like Panel, but CtrlName is required and the component is PelbenorBlock.
        /// </summary>
        private static void Block(RenderTreeBuilder builder, int sequence, string ctrlName, RenderFragment content, bool? visible = null)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<PelbenorBlock>(0);
            builder.AddAttribute(1, "CtrlName", ctrlName);
            if (visible.HasValue)
            {
                builder.AddAttribute(2, "Visible", visible.Value);
            }
            builder.AddAttribute(3, "ChildContent", content);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        private static void Divider(RenderTreeBuilder builder, int sequence, string text)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<BootstrapBlazor.Components.Divider>(0);
            builder.AddAttribute(1, "Text", text);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Enable and class are added only when given. The label's CSS class goes through the
        /// "class" attribute name.
        /// </summary>
        private static void Label(RenderTreeBuilder builder, int sequence, string ctrlName, string text, string? cssClass = null, bool? enable = null)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<PelbenorLabel>(0);
            builder.AddAttribute(1, "CtrlName", ctrlName);
            builder.AddAttribute(2, "Text", text);
            if (enable.HasValue)
            {
                builder.AddAttribute(3, "Enable", enable.Value);
            }
            if (cssClass is not null)
            {
                builder.AddAttribute(4, "class", cssClass);
            }
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Rate is sent only for scaled parameters, IsCurrentValue only when true, and Enable only
        /// when a value is given.
        /// </summary>
        private static void Parameter(RenderTreeBuilder builder, int sequence, string ctrlName, double? rate = null, bool isCurrentValue = false, bool? enable = null)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<PelbenorParameters>(0);
            builder.AddAttribute(1, "CtrlName", ctrlName);
            if (rate.HasValue)
            {
                builder.AddAttribute(2, "Rate", rate.Value);
            }
            if (isCurrentValue)
            {
                builder.AddAttribute(3, "IsCurrentValue", true);
            }
            if (enable.HasValue)
            {
                builder.AddAttribute(4, "Enable", enable.Value);
            }
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Instance method, because its callback needs this component as the event receiver.
        /// </summary>
        private void Switch(RenderTreeBuilder builder, int sequence, string ctrlName, string text, string? cssClass = null, bool? value = null, Action<bool>? valueChanged = null)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<PelbenorSwitch>(0);
            builder.AddAttribute(1, "CtrlName", ctrlName);
            builder.AddAttribute(2, "Text", text);
            // Value and ValueChanged are sent only as a pair. With just one of them, the switch is
            // left unbound and runs on its CtrlName alone.
            if (value.HasValue && valueChanged is not null)
            {
                builder.AddAttribute(3, "Value", value.Value);
                // With this component as receiver, the callback runs through the component's event
                // handling, which triggers a re-render after the field is set.
                builder.AddAttribute(4, "ValueChanged", EventCallback.Factory.Create<bool>(this, valueChanged));
            }
            if (cssClass is not null)
            {
                builder.AddAttribute(5, "class", cssClass);
            }
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Only the items and a change callback are passed. The handler receives the chosen item's
        /// value string, which is the enum name here.
        /// </summary>
        private void Select(RenderTreeBuilder builder, int sequence, string ctrlName, IEnumerable<SelectedItem> items, Action<string> valueChanged)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<PelbenorSelect>(0);
            builder.AddAttribute(1, "CtrlName", ctrlName);
            builder.AddAttribute(2, "Items", items);
            builder.AddAttribute(3, "OnValueChanged", EventCallback.Factory.Create<string>(this, valueChanged));
            builder.CloseComponent();
            builder.CloseRegion();
        }
    }
}
