/*
 * Edits the sample coefficients of the calibration configuration of the bound package's first
 * channel, namely volume, weight and dilution ratio. When the package is null or has no channel,
 * nothing renders. Otherwise three panels each pair a localized label with a double input. Each
 * input is bound through Value, ValueChanged and ValueExpression, so edits write directly into
 * SampleCoefCfg of channel 0.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using PelteTor.DataDef;


namespace Pelbenor.Components.Core {

    public class PelbenorCalibConfigSampleCoefCfg : ComponentBase {
        [Inject][NotNull] private IStringLocalizer<PelbenorCalibConfig>? Localizer { get; set; }

        [Parameter] [NotNull]public ChromDataPackage? DataSource { get; set; }

        
        /// <summary>
        /// Read on every access, so bindings and callbacks follow channel 0 of the current package.
        /// Other channels keep their own values.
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
            // Skips rendering for a null package or an empty channel list.
            if (SelectedCalibCfg == null) {
                return;
            }
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row g-2 row-config");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-12");
            builder.OpenComponent<PelbenorPanel>(4);
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(panel => {
                panel.OpenComponent<PelbenorLabel>(0);
                panel.AddAttribute(1, "Text", Localizer["Sample"].Value);
                panel.CloseComponent();
                panel.OpenComponent<BootstrapInputNumber<double>>(2);
                panel.AddAttribute(3, "class", "pelbenor-parameter");
                // A value typed here reaches only channel 0, while the internal-standard table
                // gathers peaks from the SampleCoefCfg of every channel.
                panel.AddAttribute(4, "Value", SelectedCalibCfg!.SampleCoefCfg.Volume);
                // The callback re-reads SelectedCalibCfg when it fires. The null-forgiving
                // operator is there because the lambda runs after, and outside, the null check.
                panel.AddAttribute(5, "ValueChanged", EventCallback.Factory.Create<double>(this, (double value) => SelectedCalibCfg!.SampleCoefCfg.Volume = value));
                panel.AddAttribute(6, "ValueExpression", (Expression<Func<double>>)(() => SelectedCalibCfg!.SampleCoefCfg.Volume));
                panel.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            // Outer sequence numbers continue at 6 and then 10 after each panel, while each
            // ChildContent fragment restarts at 0 in its own builder.
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "col-12");
            builder.OpenComponent<PelbenorPanel>(8);
            builder.AddAttribute(9, "ChildContent", (RenderFragment)(panel => {
                panel.OpenComponent<PelbenorLabel>(0);
                // The ProductFactor label key is shown next to the Weight field.
                panel.AddAttribute(1, "Text", Localizer["ProductFactor"].Value);
                panel.CloseComponent();
                panel.OpenComponent<BootstrapInputNumber<double>>(2);
                panel.AddAttribute(3, "class", "pelbenor-parameter");
                panel.AddAttribute(4, "Value", SelectedCalibCfg!.SampleCoefCfg.Weight);
                panel.AddAttribute(5, "ValueChanged", EventCallback.Factory.Create<double>(this, (double value) => SelectedCalibCfg!.SampleCoefCfg.Weight = value));
                panel.AddAttribute(6, "ValueExpression", (Expression<Func<double>>)(() => SelectedCalibCfg!.SampleCoefCfg.Weight));
                panel.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "col-12");
            builder.OpenComponent<PelbenorPanel>(12);
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(panel => {
                panel.OpenComponent<PelbenorLabel>(0);
                panel.AddAttribute(1, "Text", Localizer["DilutionRatio"].Value);
                panel.CloseComponent();
                panel.OpenComponent<BootstrapInputNumber<double>>(2);
                panel.AddAttribute(3, "class", "pelbenor-parameter");
                // DilutionRatio is bound the same way as Volume and Weight, and each edit is
                // written back immediately through ValueChanged.
                panel.AddAttribute(4, "Value", SelectedCalibCfg!.SampleCoefCfg.DilutionRatio);
                panel.AddAttribute(5, "ValueChanged", EventCallback.Factory.Create<double>(this, (double value) => SelectedCalibCfg!.SampleCoefCfg.DilutionRatio = value));
                panel.AddAttribute(6, "ValueExpression", (Expression<Func<double>>)(() => SelectedCalibCfg!.SampleCoefCfg.DilutionRatio));
                panel.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            // Closes the outer row div that wraps all three panels.
            builder.CloseElement();
        }

    }
}
