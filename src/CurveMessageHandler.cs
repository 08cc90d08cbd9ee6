/*
 * Turns info, warning and error message-box calls into CurveMessage entries published through the
 * dispatch service under the name "CurveMessage". The messages reach whatever listens on that
 * dispatcher and aren't shown here. The three Show methods differ only in the toast category they
 * attach.
 */
using BootstrapBlazor.Components;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core;

public class CurveMessageHandler : IMessageBox
{
    private IDispatchService<CurveMessage> DispatchService { get; }
    public CurveMessageHandler(IDispatchService<CurveMessage> dispatchService)
    {
        DispatchService = dispatchService;
    }

    public void ShowError(string title, string message)
    {
        DispatchService.Dispatch(new DispatchEntry<CurveMessage>() { Name = nameof(CurveMessage), Entry = new CurveMessage(title,message,ToastCategory.Error)});
    }

    public void ShowInfo(string title, string message)
    {
        DispatchService.Dispatch(new DispatchEntry<CurveMessage>() { Name = nameof(CurveMessage), Entry = new CurveMessage(title,message,ToastCategory.Information)});
    }

    public void ShowWarning(string title, string message)
    {
        DispatchService.Dispatch(new DispatchEntry<CurveMessage>() { Name = nameof(CurveMessage), Entry = new CurveMessage(title,message,ToastCategory.Warning)});
    }
}

/// <summary>
/// Immutable payload whose title, text and toast category are fixed at construction.
/// </summary>
public class CurveMessage
{
    private string _title;
    private string _message;
    private ToastCategory _category;

    public CurveMessage(string title,string message, ToastCategory category)
    {
        _title = title;
        _message = message;
        _category = category;
    }

    public string Title => _title;

    public string Message => _message;

    public ToastCategory Category => _category;
}
