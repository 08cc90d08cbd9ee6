/*
 * Binds method-editing controls to the parameters of the method currently being edited. The
 * control layout comes from the shared method ViewState. Each BindList item maps a control to a
 * parameter name and sub-name in MethodService.EditingMtd, which is read fresh on every access.
 * Nothing is bound when no method is being edited or when the edited one is an event list.
 * ViewList text read for Text bindings passes through the localizer.
 */
using Microsoft.Extensions.Localization;
using BootstrapBlazor.Components;
using PelteTor.Common;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core;

public class ViewConfigBindingService : BindingServiceBase
{
    private IMethodService MethodService { get; }
    private ISysCtrl SysCtrl { get; }

    private IStringLocalizer<ViewState> Localizer { get; set; }
    /// <summary>
    /// Fetched from the ViewConfigs singleton on every access and not cached here.
    /// </summary>
    private static ViewState ViewState => ViewConfigs.GetInstance().GetMtdViewConfig();

    private MtdValues? MtdValues => MethodService.EditingMtd;

    public ViewConfigBindingService(IMethodService methodService, ISysCtrl sysCtrl, IStringLocalizer<ViewState> localizer)
    {
        MethodService = methodService;
        SysCtrl = sysCtrl;
        Localizer = localizer;
    }


    private bool CanBinding => MtdValues != null && !MtdValues.IsEventList;

    public override TValue? GetValue<TValue>(string ctrlName, BindingType bindingType, bool binding) where TValue : default
    {
        if (!binding)
        {
            return GetViewListValue<TValue>(ctrlName, bindingType);
        }
        return GetBindingValue<TValue>(ctrlName);
    }

    public override TValue? GetCurrentValue<TValue>(string ctrlName) where TValue : default
    {
        TValue? ret = default;
        if (!CanBinding) return ret;
        var viewItem = ViewState.BindList.FirstOrDefault(s => s.ctrlname == ctrlName);

        if (viewItem != null)
        {
            // The parameter only has to exist in the edited method. The value returned is the live
            // one from SysCtrl for that parameter name, not the stored sub-parameter.
            var param = MtdValues?.List.FirstOrDefault(s => s.Name == viewItem.name);
            if (param != null)
            {
                var value = SysCtrl.GetData(param.Name)?.Value;
                TryConvertTo(value, out ret);
            }
        }

        return ret;
    }

    public override RespMsg SetValue<TValue>(string ctrlName, TValue? value, BindingType bindingType) where TValue : default
    {
        var resp = new RespMsg();

        if (CanBinding)
        {
            // Unlike reads, writes match on both control name and element, so a control bound
            // under another binding type is reported as not found.
            var viewItem = ViewState.BindList.FirstOrDefault(s => s.ctrlname == ctrlName && s.element == bindingType.ToDescriptionString());

            if (viewItem != null)
            {
                var param =
                    MtdValues?.List.FirstOrDefault(s => s.Name == viewItem.name);
                if (param != null)
                {
                    var valueSub = param.Params.FirstOrDefault(s =>s.Name == viewItem.subname);
                    if (valueSub == null)
                    {
                        // A missing sub-parameter is created on first write, and later writes
                        // update it in place.
                        param.Params.Add(new MtdValue.ParamValue(viewItem.subname, value));
                    }
                    else
                    {
                        valueSub.Value = value;
                    }

                    resp.Result = true;
                }
            }

            if (!resp.Result)
            {
                resp.Info = $"{ctrlName} 在绑定数据源中未找到";
            }
        }
        else
        {
            // With nothing to bind to, the write is dropped but reported as successful, so callers
            // see no error while no method is being edited.
            resp.Result = true;
        }

        return resp;
    }

    protected TValue? GetBindingValue<TValue>(string ctrlName) 
    {
        TValue? ret = default;
        if (!CanBinding) return ret;
        var viewItem = ViewState.BindList.FirstOrDefault(s => s.ctrlname == ctrlName);
        if (viewItem != null)
        {
            var param =
                MtdValues?.List.FirstOrDefault(s => s.Name == viewItem.name);
            if (param == null)
            {
                // Reading has a side effect: a parameter absent from the edited method is created
                // through MethodService and appended before its sub-value is read.
                param = MethodService.CreateMtdValue(viewItem.name);
                MtdValues?.List.Add(param);
            }
            var result = param.Params.FirstOrDefault(s => s.Name == viewItem.subname)?.Value;
            TryConvertTo(result, out ret);
        }

        return ret;
    }

    protected TValue? GetViewListValue<TValue>(string ctrlName, BindingType bindingType)
    {
        var value = ViewState.ViewList.FirstOrDefault(i =>
                i.ctrlname == ctrlName && i.element == bindingType.ToDescriptionString())
            ?.mString;
        TryConvertTo(value, out TValue? ret);
        if (bindingType == BindingType.Text)
        {
            if (ret is string s)
            {
                // The stored text is used as a localizer key. For example, "Start" returns the
                // localized string registered for "Start".
                ret = (TValue?)(object?)Localizer?[s].Value;
            }
        }

        return ret;
    }


}
