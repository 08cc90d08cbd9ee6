/*
 * Shows one channel of a parent-supplied data package, clamping the channel index to the channels
 * present on each read and passing calibration-selection GUID reads and writes to the
 * PelbenorCorrection reference when set.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace Pelbenor.Components.Core
{
public partial class PelbenorChannelView : PelbenorComponentBase
{
    [Parameter]
    public ChromDataPackage DataSource { get; set; } // from parent

    [Parameter]
    public Func<Task>? OnAfterCutBaseline { get; set; }

    private int _channelIndex;

    [Parameter]
    public int ChannelIndex 
    { 
        // Clamps on every read and stores the result, e.g. with 3 channels a stored 5 becomes 2,
        // -1 becomes 0, and a null or empty source gives 0.
        get
        {
            // check guard
            if (DataSource == null || DataSource.Channels.Count == 0)
            {
                _channelIndex = 0;
            }
            else if (_channelIndex >= DataSource.Channels.Count)
            {
                _channelIndex = DataSource.Channels.Count - 1;
            }

            _channelIndex = Math.Max(0, _channelIndex);
            return _channelIndex;
        }
        set => _channelIndex = value;
    } // from parent

    [Parameter]
    public IChromaService? ChromaService { get; set; } // from parent
    public Task Invalidate(int channelIndex)
    {
        ChannelIndex = channelIndex;
        // Requests a re-render; the index is clamped only when next read.
        StateHasChanged();

        return Task.CompletedTask;
    }

    public Task<string> GetCalibSelectGuid()
    {
        var guid = PelbenorCorrection?.GetCalibSelectGuid() ?? "";
        return Task.FromResult(guid);
    }

    public async Task<RespMsg> SetCalibSelectGuid(string guid)
    {
        if (PelbenorCorrection != null)
        {
            await PelbenorCorrection.SetCalibSelectGuid(guid);
        }

        // Returns a default response even when no correction was available.
        return new();
    }
}
}
