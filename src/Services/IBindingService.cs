using Microsoft.AspNetCore.Components;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core.Services;

/// <summary>
/// A data source that binds controls by their control name and tells registered components when
/// its data changed.
/// </summary>
public interface IBindingService
{
    TValue? GetCurrentValue<TValue>(string ctrlName);

    TValue? GetValue<TValue>(string ctrlName, BindingType bindingType, bool binding = true);

    RespMsg SetValue<TValue>(string ctrlName, TValue? value, BindingType type);

    Task UpdateData();

    void Register(ComponentBase component, Func<Task> notifyChanged);

    bool Unregister(ComponentBase component);
}
