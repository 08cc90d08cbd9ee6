/*
 * Base Blazor component that gives each instance a cancellation source for its async work. It
 * cancels and releases that source on disposal, and exposes Render to force a re-render.
 */
using System.Diagnostics.CodeAnalysis;
using BootstrapBlazor.Components;
using Microsoft.Extensions.Logging;
using PelteTor.Logger;

namespace Pelbenor.Components.Core;

public abstract class PelbenorComponentBase : BootstrapModuleComponentBase
{
    protected override ValueTask DisposeAsync(bool disposing)
    {
        if (CancellationTokenSource is not null & disposing)
        {
            CancellationTokenSource.Cancel();
            CancellationTokenSource.Dispose();
            // Setting the source to null makes a later dispose skip the cancel, since the null
            // check then fails.
            CancellationTokenSource = null;
        }
        return base.DisposeAsync(disposing);
    }

    [NotNull]
    protected CancellationTokenSource? CancellationTokenSource { get; set; } = new();

    public virtual Task Render()
    {
        StateHasChanged();
        return Task.CompletedTask;
    }
}
