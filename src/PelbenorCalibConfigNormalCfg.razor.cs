/*
 * Edits the normalization settings of the calibration configuration of the bound package's first
 * channel. SelectedCalibCfg re-reads channel 0 on every access, and BuildRenderTree renders
 * nothing when there is no package or no channel. Two switches bind Enable and SingleChannel, a
 * text input binds PercentFormula followed by a percent sign, and a popover select binds
 * NormalType. Each control gets a Value, ValueChanged and ValueExpression trio, so a change writes
 * straight into CalibNormalCfg of channel 0 and leaves the other channels untouched.
 */
using System.Diagnostics.CodeAnalysis;
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using PelteTor.DataDef;
using System.Linq.Expressions;


namespace Pelbenor.Components.Core {

    public class PelbenorCalibConfigNormalCfg : ComponentBase {
        [Inject][NotNull] private IStringLocalizer<PelbenorCalibConfig>? Localizer { get; set; }

        [Parameter][NotNull] public ChromDataPackage? DataSource { get; set; }

       
        /// <summary>
        /// Returns null for a null package or an empty channel list. Otherwise it returns channel
        /// 0's Calibs, even when more channels exist.
        /// </summary>
        IntegCalibs? SelectedCalibCfg
        {
            get
            {
                if (DataSource != null && DataSource.Channels.Count > 0)
                {
                    return DataSource.Channels[0].Calibs;
                }
                else
                    return null;

            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder) {
            if (SelectedCalibCfg == null) {
                return;
            }
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row g-2");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-12");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "d-flex align-items-center");
            builder.OpenComponent<Switch>(6);
            builder.AddAttribute(7, "class", "pelbenor-method-switch");
            builder.AddAttribute(8, "Value", SelectedCalibCfg.CalibNormalCfg.Enable);
            // The callback evaluates SelectedCalibCfg again when the event fires, so the write
            // goes to whatever channel 0 holds at that moment. The null-forgiving operator is
            // needed because the lambda runs later, outside the null check above.
            builder.AddAttribute(9, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool value) => SelectedCalibCfg!.CalibNormalCfg.Enable = value));
            // The expression tells the bound component which field it edits, the same trio that
            // @bind-Value would produce.
            builder.AddAttribute(10, "ValueExpression", (Expression<Func<bool>>)(() => SelectedCalibCfg!.CalibNormalCfg.Enable));
            builder.CloseComponent();
            builder.OpenElement(11, "label");
            builder.AddAttribute(12, "class", "col-form-label");
            builder.AddContent(13, Localizer["NormalEnable"].Value);
            builder.CloseElement();
            // Closes the first d-flex row. The second switch row follows inside the same col-12
            // column.
            builder.CloseElement();

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "d-flex align-items-center mt-2");
            builder.OpenComponent<Switch>(16);
            builder.AddAttribute(17, "class", "pelbenor-method-switch");
            builder.AddAttribute(18, "Value", SelectedCalibCfg.CalibNormalCfg.SingleChannel);
            // Same deferred write as the Enable switch, into SingleChannel.
            builder.AddAttribute(19, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool value) => SelectedCalibCfg!.CalibNormalCfg.SingleChannel = value));
            builder.AddAttribute(20, "ValueExpression", (Expression<Func<bool>>)(() => SelectedCalibCfg!.CalibNormalCfg.SingleChannel));
            builder.CloseComponent();
            builder.OpenElement(21, "label");
            builder.AddAttribute(22, "class", "col-form-label");
            builder.AddContent(23, Localizer["NormalSingle"].Value);
            builder.CloseElement();
            builder.CloseElement();

            // Closes the col-12 column that holds both switches.
            builder.CloseElement();

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "col-12");
            builder.OpenComponent<PelbenorPanel>(26);
            // Sequence numbers inside a RenderFragment start again at 0 because the fragment is
            // built through its own builder. The outer builder carries on from 24.
            builder.AddAttribute(27, "ChildContent", (RenderFragment)(panel => {
                panel.OpenComponent<PelbenorLabel>(0);
                panel.AddAttribute(1, "Text", Localizer["NormalPercent"].Value);
                panel.CloseComponent();
                panel.OpenComponent<BootstrapInput<string>>(2);
                panel.AddAttribute(3, "class", "pelbenor-parameter pelbenor-parameter-progress");
                // PercentFormula is bound as free text. No parsing or range check happens in this
                // component.
                panel.AddAttribute(4, "Value", SelectedCalibCfg!.CalibNormalCfg.PercentFormula);
                panel.AddAttribute(5, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => SelectedCalibCfg!.CalibNormalCfg.PercentFormula = value));
                panel.AddAttribute(6, "ValueExpression", (Expression<Func<string>>)(() => SelectedCalibCfg!.CalibNormalCfg.PercentFormula));
                panel.CloseComponent();
                panel.OpenComponent<PelbenorLabel>(7);
                // A fixed percent sign, not localized, shown after the input as a unit label.
                panel.AddAttribute(8, "Text", "%");
                panel.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "col-12");
            builder.OpenComponent<PelbenorPanel>(30);
            builder.AddAttribute(31, "ChildContent", (RenderFragment)(panel => {
                panel.OpenComponent<PelbenorLabel>(0);
                panel.AddAttribute(1, "Text", Localizer["NormalType"].Value);
                panel.CloseComponent();
                // Select over the CalibNormalType enum. IsPopover shows its drop-down as a
                // popover.
                panel.OpenComponent<Select<CalibNormalType>>(2);
                panel.AddAttribute(3, "IsPopover", true);
                panel.AddAttribute(4, "Value", SelectedCalibCfg!.CalibNormalCfg.NormalType);
                panel.AddAttribute(5, "ValueChanged", EventCallback.Factory.Create<CalibNormalType>(this, (CalibNormalType value) => SelectedCalibCfg!.CalibNormalCfg.NormalType = value));
                panel.AddAttribute(6, "ValueExpression", (Expression<Func<CalibNormalType>>)(() => SelectedCalibCfg!.CalibNormalCfg.NormalType));
                panel.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            // Closes the outer row div opened first.
            builder.CloseElement();
        }

    }
}
