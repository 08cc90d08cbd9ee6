/*
 * Shows and edits one parameter bound to a control name through the binding service. It shows
 * either the stored value or, read-only, the live current value. Values are displayed multiplied
 * by Rate and divided back by Rate before storing. In current-value mode each render waits three
 * seconds, rereads the value and re-renders, which starts the next wait; this continues until
 * disposal cancels it.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;

namespace Pelbenor.Components.Core;

public partial class PelbenorParameters
{
  [Parameter]
  public BindingType BindingType { get; set; } = BindingType.Text;
  [Parameter]
  public bool IsCurrentValue { get; set; }
  [Parameter]
  public Action<string>? OnValueChanged { get; set; }
  [Parameter]
  public double Rate { get; set; } = 1.0;  // 显示值换算系数
  [Parameter]
  public int DecimalPlace { get; set; } = 4; // 显示值小数位位数
  private string? ClassString => CssBuilder.Default("pelbenor-parameter")
      .AddClassFromAttributes(AdditionalAttributes)
      .Build();

  private bool IsDisabled => !Enable || IsCurrentValue;
  private string? _lastParamText = null;
  private string? _paramText = null;
  private string? _transformParamText = null;
  protected override Task<bool> OnCheckParameters()
  {
    _lastParamText = IsCurrentValue ? BindingService.GetCurrentValue<string>(CtrlName) : BindingService.GetValue<string>(CtrlName, BindingType, true);
    bool isChanged = false;
    // Only a changed value recomputes the display text, and the result tells the caller whether
    // anything changed.
    if (_lastParamText != _paramText)
    {
      _paramText = _lastParamText;
      _transformParamText = TransformValue(_paramText!);

      isChanged = true;
    }
    return Task.FromResult(isChanged);
  }
  private string? TransformValue(string val, bool zoom = true)
  {
    var newVal = val;
    // Empty text, a Rate of 1.0 and non-numeric text pass through unchanged. With Rate 1000,
    // zooming turns 0.0025 into 2.5 and unzooming turns 2.5 back into 0.0025, each rounded to four
    // decimals.
    if (!string.IsNullOrEmpty(val) && Rate != 1.0)
    {
      if (double.TryParse(val, out var dbVal))
      {
        newVal = zoom ? Math.Round(dbVal * Rate, 4).ToString() : Math.Round(dbVal / Rate, 4).ToString();
      }
      else if (int.TryParse(val, out var intVal))
      {
        newVal = zoom ? (intVal * Rate).ToString() : (intVal / Rate).ToString();
      }
    }
    return newVal;
  }

  protected override async Task OnAfterRenderAsync(bool firstRender)
  {
    await base.OnAfterRenderAsync(firstRender);
    if (IsCurrentValue)
    {
      // The token source is created on first use and reused by later waits, so one Cancel in
      // Dispose ends whichever wait is pending.
      FetchTokenSource ??= new CancellationTokenSource();
      try
      {
        await Task.Delay(3000, FetchTokenSource.Token);
        _paramText = BindingService.GetCurrentValue<string>(CtrlName);
        _transformParamText = TransformValue(_paramText!);
        StateHasChanged();
      }
      catch (TaskCanceledException)
      {
      }
    }
  }
  private CancellationTokenSource? FetchTokenSource { get; set; }
  private Task OnSetValue(string val)
  {
    // The displayed text is divided back by Rate before it is stored.
    _paramText = TransformValue(val, false);
    switch (BindingType)
    {
      case BindingType.Double:
        // Text that is no number is not stored.
        if (double.TryParse(_paramText, out var number)) BindingService.SetValue<double>(CtrlName, number, BindingType);
        break;
      case BindingType.Bool:
        // Convert.ToBoolean gives false for null and accepts only true or false text, ignoring
        // case.
        BindingService.SetValue<bool>(CtrlName, Convert.ToBoolean(_paramText), BindingType);
        break;
      default:
        BindingService.SetValue<string>(CtrlName, _paramText!, BindingType);
        break;
    }
    // Listeners receive the displayed text, not the unscaled stored value.
    OnValueChanged?.Invoke(val);
    return Task.CompletedTask;
  }
  protected override void Dispose(bool disposing)
  {
    base.Dispose(disposing);
    if (disposing && FetchTokenSource != null)
    {
      FetchTokenSource.Cancel();
      FetchTokenSource.Dispose();
      FetchTokenSource = null;
    }
  }
}
