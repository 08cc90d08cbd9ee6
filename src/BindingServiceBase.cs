/*
 * Base for services that bind named UI controls to stored values. Components register a refresh
 * callback, and UpdateData replays all of them after data changes. Subclasses supply the lookups
 * and use TryConvertTo to turn stored objects into the type a control asks for.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Pelbenor.Components.Core.Services;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core;

public abstract class BindingServiceBase : IBindingService
{
    /// <summary>
    /// Keyed by component instance, and the concurrent dictionary lets registrations change while
    /// UpdateData is enumerating.
    /// </summary>
    protected ConcurrentDictionary<ComponentBase, Func<Task>> Cache { get; } = new();

    public abstract TValue? GetCurrentValue<TValue>(string ctrlName);
    public abstract TValue? GetValue<TValue>(string ctrlName, BindingType bindingType,bool binding);

    public virtual RespMsg SetValue<TValue>(string ctrlName, TValue? value, BindingType bindingType)
    {
        return new RespMsg();
    }

    public async Task UpdateData()
    {
        // Callbacks are awaited one after another, so an exception from one stops the rest and
        // reaches the caller.
        foreach (var func in Cache.Values) await func();
    }

    public void Register(ComponentBase component, Func<Task> notifyChanged)
    {
        // GetOrAdd keeps the first callback registered for a component, so a second Register with
        // a new callback doesn't replace it.
        Cache.GetOrAdd(component, key => notifyChanged);
    }

    public bool Unregister(ComponentBase component)
    {
        return Cache.TryRemove(component, out var _);
    }

    protected virtual bool TryConvertTo<TValue>(object? source, [MaybeNullWhen(false)] out TValue val)
    {
        if (source == null)
        {
            val = default;
            return true;
        }

        var t = Nullable.GetUnderlyingType(typeof(TValue)) ?? typeof(TValue);
        if (t == typeof(string))
        {
            val = (TValue)(object)source.ToString()!;
            return true;
        }

        if (t == source.GetType())
        {
            val = (TValue)source;
            return true;
        }
        
        var isBoolean = t == typeof(bool);

        val = default;

        var ret = false;
        try
        {
            // For bool targets the result is true only when the text equals "true" ignoring case,
            // so "True" gives true and "1" gives false. Other types are formatted with the
            // invariant culture and parsed back. For example, an int 3 read as double goes through
            // "3" to 3.0.
            ret = BindConverter.TryConvertTo(isBoolean ? (TValue)(object)(source.ToString()?.Equals("true",StringComparison.CurrentCultureIgnoreCase)==true)  : Convert.ToString(source, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, out val);
        }
        catch 
        {
            val = default;
        }

        return ret;
    }
}
