/*
 * Base class for components that react to ribbon tab commands. During initialization it calls the
 * derived class's OnRegisterEvent, which is expected to call SubscribeEvent or Subscribe; each
 * call registers a handler with the injected event bus and records it in Events. On disposal every
 * recorded handler is unregistered from the bus.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;

namespace Pelbenor.Components.Core;

public abstract class EventComponentBase : PelbenorComponentBase
{
    // ReSharper disable once MemberCanBeProtected.Global
    [Inject]
    protected IRibbonTabEventBus EventBus { get; set; } = default!;

    protected List<RibbonTabEvent> Events { get; } = new();

    [CascadingParameter]
    protected RibbonTab Tab { get; set; } = default!;

    protected override void OnInitialized()
    {
        base.OnInitialized();
        OnRegisterEvent();
    }

    protected abstract void OnRegisterEvent();

    // ReSharper disable once MemberCanBeProtected.Global
    protected void SubscribeEvent(string commandName, Func<RibbonTabEventMessage, Task> handler)
    {
        RibbonTabEvent ribbonTabEvent = new(commandName, handler);
        // Recording the event before registering it lets DisposeAsync later unregister exactly the
        // handlers this component added.
        Events.Add(ribbonTabEvent);
        EventBus.RegisterHandler(ribbonTabEvent);
    }

    /// <summary>
    /// Runs action on the command, then renders.
    /// </summary>
    protected void Subscribe(string commandName, Func<Task> action) => SubscribeEvent(commandName, async _ =>
    {
        // The re-render happens only after the action's task completes; if the action throws,
        // StateHasChanged is not reached.
        await action();
        StateHasChanged();
    });

    protected override ValueTask DisposeAsync(bool disposing)
    {
        // Handlers are unregistered only on the disposing path; the base disposal runs in both
        // cases.
        if (disposing)
        {
            foreach (RibbonTabEvent ribbonTabEvent in Events)
            {
                EventBus.UnRegister(ribbonTabEvent);
            }
        }
        return base.DisposeAsync(disposing);
    }
}
