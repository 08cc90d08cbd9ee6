using BootstrapBlazor.Components;

namespace Pelbenor.Components.Core;

/// <summary>
/// The method toolbar: method select and .pm upload; the ribbon's Method commands run the base's actions.
/// </summary>
public partial class PelbenorMethodToolbar
{
    /// <summary>
    /// The page opens on the method the base names: the applied one, else the first stored.
    /// </summary>
    protected override void OnInitialized()
    {
        MethodService.LoadDefaultEditingMtd();
        base.OnInitialized();
    }

    /// <summary>
    /// The select changes only on true: with unsaved edits the user confirms first.
    /// </summary>
    protected override async Task<bool> OnBeforeSelectedItemChange(SelectedItem item) => !await base.OnBeforeSelectedItemChange(item)
        || await SwalService.ShowModal(new SwalOption { Category = SwalCategory.Question, Title = Localizer["SwitchTitle"], Content = Localizer["SwitchContent"] });

    protected override void OnRegisterEvent()
    {
        Subscribe("MethodApply", ApplyAsync);
        Subscribe("MethodSave", () => SaveAsync(MethodName));
        Subscribe("MethodSaveAs", SaveAsAsync);
        Subscribe("MethodAdd", AddAsync);
        Subscribe("MethodDelete", ShowModal);
        Subscribe("MethodDownload", OnDownload);
        Subscribe("MethodCompare", CompareAsync);
        Subscribe("MethodPreview", OnPreviewMethod);
    }
}
