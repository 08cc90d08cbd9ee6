using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using System.Diagnostics.CodeAnalysis;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core;

/// <summary>
/// Dialog body editing, in place, the parameters of one method step to be sent to the instrument.
/// </summary>
public partial class PelbenorEditor : ComponentBase
{
    [Parameter, NotNull]
    public MtdValue? MtdValue { get; set; }

    [Inject, NotNull]
    private IMethodService? MtdService { get; set; }

    [Inject, NotNull]
    private IStringLocalizer<DataStruct>? Localizer { get; set; }

    private MtdItem? Item => MtdService.GetMtdItem(MtdValue.Name);
}
