namespace Pelbenor.Components.Core;

/// <summary>
/// The sequence toolbar: sequence select ("1-" applied, "0-" stored) and .sq upload; the ribbon's
/// Sequence commands run the base's actions, SeqRun opens the run dialog.
/// </summary>
public partial class PelbenorSeqToolbar
{
    protected override void OnRegisterEvent()
    {
        Subscribe("SeqApply", ApplyAsync);
        Subscribe("SeqSaveAs", ShowSaveAsModal);
        Subscribe("SeqAdd", ShowAddModal);
        Subscribe("SeqDelete", ShowDeleteModal);
        Subscribe("SeqDownload", OnDownload);
        Subscribe("SeqRun", () => DialogService.Show(new DialogOption
        {
            Title = Localizer["RunTitle"],
            Class = "pelbenor-run-dialog",
            BodyTemplate = BootstrapDynamicComponent.CreateComponent<PelbenorRunControl>().Render(),
            FooterTemplate = BootstrapDynamicComponent.CreateComponent<PelbenorRunControlFooter>().Render(),
            ShowCloseButton = false
        }));
    }
}
