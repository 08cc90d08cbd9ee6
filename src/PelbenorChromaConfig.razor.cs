/*
 * Backs a settings dialog that edits a clone of the shared user chroma configuration, so changes
 * stay local until saved. OnInitialized builds the x-axis choices and takes the clone. XAxisString
 * maps the clone's boolean XAxisArea to and from enum names for a select. SaveConfig copies fields
 * back onto the shared instance, persists it, then runs the save callback and closes the dialog.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using PelteTor.DataDef;
using PelteTor.Common;
using ProChromCfg = PelteTor.Chroma.Models.ProChromCfg;

namespace Pelbenor.Components.Core
{
    public partial class PelbenorChromaConfig : ComponentBase
    {
        [CascadingParameter]
        [NotNull]
        private Func<Task>? OnCloseAsync { get; set; }

        [Parameter]
        [NotNull]
        public Func<Task>? OnSaveConfig { get; set; }

        [Inject]
        [NotNull]
        private IStringLocalizer<PelbenorChromaConfig>? Localizer { get; set; }

        private ProChromUsrCfg _usrCfg = null;

        /// <summary>
        /// Yields the Retention name when XAxisArea is true or no clone exists, and Index
        /// otherwise; writing any string other than the Retention name sets XAxisArea false.
        /// </summary>
        private string XAxisString
        {
            get
            {
                return _usrCfg == null ? XAxisType.Retention.ToString() :
                    !_usrCfg.XAxisArea ? XAxisType.Index.ToString() : XAxisType.Retention.ToString();
            }

            set
            {
                if (_usrCfg != null)
                    _usrCfg.XAxisArea = value == XAxisType.Retention.ToString();
            }
        }

        List<SelectedItem> XAxisTypes = new List<SelectedItem>();
        protected override void OnInitialized()
        {
            base.OnInitialized();
            var lan = CultureInfo.CurrentCulture.ToLanguageDef();
            // Option values are enum names, matching what XAxisString reads and writes, and option
            // texts are localized descriptions.
            XAxisTypes = Enum.GetValues<XAxisType>().Select(a => new SelectedItem(a.ToString(), a.GetDescription(lan, true))).ToList();
            _usrCfg = ProChromCfg.GetInstance().UsrCfg.Clone();
        }

        private async Task SaveConfig()
        {
            var cfg = ProChromCfg.GetInstance().UsrCfg;
            // Only the fields listed below are copied back; when the clone is null nothing is
            // saved and the dialog stays open.
            if (_usrCfg != null)
            {
                cfg.MultiMaxCount = _usrCfg.MultiMaxCount;
                cfg.Auto2New = _usrCfg.Auto2New;
                cfg.AlignAlgm = _usrCfg.AlignAlgm;
                cfg.XAxisArea = _usrCfg.XAxisArea;
                cfg.NotifyChange = _usrCfg.NotifyChange;
                cfg.SortType = _usrCfg.SortType;
                cfg.SortDesc = _usrCfg.SortDesc;
                cfg.ApplyAfterChanged = _usrCfg.ApplyAfterChanged;
                cfg.ResultCfg.NeffPerMeter = _usrCfg.ResultCfg.NeffPerMeter;
                // Persisting before the callbacks lets OnSaveConfig see the saved values.
                ProChromCfg.GetInstance().SaveUsrCfg();
                if (OnSaveConfig != null)
                {
                    await OnSaveConfig();
                }
                if (OnCloseAsync != null)
                {
                    await OnCloseAsync();
                }
            }
        }
    }
}
