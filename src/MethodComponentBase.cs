/*
 * Base for components bound to a control name; MtdValues reads and writes the injected method
 * service's EditingMtd, so all such components share that service's current value.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection.Metadata;
using Microsoft.AspNetCore.Components;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Service;

namespace Pelbenor.Components.Core;

public class MethodComponentBase:ComponentBase
{
    [Inject]
    protected IMethodService MtdService { [return: NotNull]get; set; }
    protected MtdValues? MtdValues
    {
        get => MtdService.EditingMtd ;
        set => MtdService.EditingMtd = value ;
    }
    
    [Parameter]
    [EditorRequired]
    public string CtrlName { [return: NotNull]get; set; }
}
