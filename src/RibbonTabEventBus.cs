using System.Collections.Concurrent;

namespace Pelbenor.Components.Core;

/// <summary>
/// A ribbon command subscription: the handler runs for every published message whose tab item
/// carries this command.
/// </summary>
public class RibbonTabEvent(string commandName, Func<RibbonTabEventMessage, Task> handler)
{
    public string CommandName { get; } = commandName;

    public Func<RibbonTabEventMessage, Task> Handler { get; } = handler;
}

/// <summary>
/// A click on a ribbon item.
/// </summary>
public class RibbonTabEventMessage
{
    public RibbonTabItem TabItem { get; set; } = default!;
}

/// <summary>
/// Delivers the ribbon's clicks to the handlers registered for their command, per user circuit.
/// </summary>
public class RibbonTabEventBus : IRibbonTabEventBus
{
    private readonly ConcurrentDictionary<RibbonTabEvent, byte> _handlers = new();

    public async Task PublishAsync(RibbonTabEventMessage eventMessage)
    {
        foreach (var e in _handlers.Keys.Where(e => e.CommandName == eventMessage.TabItem.Command).ToList())
        {
            await e.Handler(eventMessage);
        }
    }

    public void RegisterHandler(RibbonTabEvent @event) => _handlers.TryAdd(@event, 0);

    public void UnRegister(RibbonTabEvent @event) => _handlers.TryRemove(@event, out _);
}
