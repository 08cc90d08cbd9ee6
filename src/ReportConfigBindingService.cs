/*
 * Binds report controls to a ViewState loaded once from an XML file under the root path. Reads
 * come either from ViewList or from BindList. ViewList is a table of text per control and element.
 * In BindList each item stores its value in the ViewItem property named by its type string.
 * SetValue writes into BindList and adds an item the first time a control is written.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using BootstrapBlazor.Components;
using PelteTor.Common;
using PelteTor.DataDef;


namespace Pelbenor.Components.Core;

public class ReportConfigBindingService : BindingServiceBase
{
    public ReportConfigBindingService()
    {
        ViewState = mConfig.XmlRead<ViewState>(mConfig.GetRootPath()+"/UsrCfg/ViewReportSet.xml", false);
    }

    [NotNull]
    public ViewState ViewState { get; set; }

    /// <summary>
    /// When binding is false, reads the ViewList text for this control and binding type. When
    /// binding is true, reads the BindList value, and the binding type is not used.
    /// </summary>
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
        // The current value is the bound value, and the Text argument has no effect on that path.
        return GetValue<TValue>(ctrlName,BindingType.Text,true);
    }

    public override RespMsg SetValue<TValue>(string ctrlName, TValue? value, BindingType bindingType) where TValue : default
    {

        var resp = new RespMsg();
        // Matches by control name only, so an existing item keeps its original element and type
        // whatever bindingType is passed.
        var viewItem = ViewState.BindList.FirstOrDefault(s => s.ctrlname == ctrlName);
        if (viewItem == null)
        {
            // A new item's type follows the binding type. For example, SetValue("x", 5,
            // BindingType.Int) creates type "mDouble" and stores 5.0 in mDouble.
            viewItem = new ViewItem()
            {
                ctrlname = ctrlName,
                element = bindingType.GetDescription(),
                name = ctrlName,
                type = bindingType switch
                {
                    BindingType.Checked or BindingType.Visible or BindingType.Enable => "mBool",
                    BindingType.Text or BindingType.Column => "mString",
                    BindingType.Double or BindingType.Int => "mDouble",
                    _ => "mString"
                },
            };
            ViewState.BindList.Add(viewItem);
        }

        if (viewItem != null)
        {
            // The item's type string names the ViewItem property that holds the value, e.g.
            // "mDouble" means the value is stored in mDouble; an entry without one stores text.
            viewItem.type ??= "mString";
            var property = viewItem.GetType().GetProperty(viewItem.type);
            if (property != null)
            {
                switch (viewItem.type)
                {
                    case "mBool" : 
                            property.SetValue(viewItem,Convert.ToBoolean(value));
                            break;
                    case "mDouble" :
                        property.SetValue(viewItem,Convert.ToDouble(value));break;
                    default:
                    {
                        property.SetValue(viewItem,value?.ToString());
                        break;
                    }
                }
            }
            resp.Result = true;
        }

        if (!resp.Result)
        {
            resp.Info = $"{ctrlName} 在绑定数据源中未找到";
        }

        return resp;
    }

    protected TValue? GetBindingValue<TValue>(string ctrlName)
    {
        TValue? ret = default;
        var viewItem = ViewState.BindList.FirstOrDefault(s => s.ctrlname == ctrlName);
        // Items without a type, or whose type names no ViewItem property, give a null source and
        // so return default(TValue).
        if (viewItem != null && viewItem.type != null)
        {
            var result = viewItem.GetType().GetProperty(viewItem.type)?.GetValue(viewItem,null);
            TryConvertTo(result, out ret);
        }

        return ret;
    }

    protected TValue? GetViewListValue<TValue>(string ctrlName, BindingType bindingType)
    {
        var value = ViewState.ViewList.FirstOrDefault(i => i.ctrlname == ctrlName && i.element == bindingType.ToDescriptionString())?.mString;
        TryConvertTo(value, out TValue? ret);
        return ret;
    }
}
