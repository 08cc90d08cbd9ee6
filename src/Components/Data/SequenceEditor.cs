/*
 * Renders the new-sequence form by hand: a name box and two switches bound to Model, then Cancel
 * and OK buttons. The form validates Model on submit. Only a valid submit passes Model to
 * ValueChanged and then closes the surrounding dialog through the cascaded close callback.
 */
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Pelbenor.Components.Core.Components.Data;

/// <summary>
/// New-sequence dialog body: name, second sequence and synchronous run. OK validates, raises
/// ValueChanged and closes the dialog; Cancel only closes it.
/// </summary>
public class SequenceEditor : ComponentBase
{
    [Inject]
    private IStringLocalizer<SequenceEditor> Localizer { get; set; } = default!;

    [Parameter]
    public SequenceItem? Value { get; set; }

    [Parameter]
    public EventCallback<SequenceItem> ValueChanged { get; set; }

    [CascadingParameter]
    private Func<Task>? OnCloseAsync { get; set; }

    private SequenceItem Model { get; set; } = new();

    /// <summary>
    /// A null Value keeps the current Model, so a re-render of the parent without Value does not
    /// wipe what was typed.
    /// </summary>
    protected override void OnParametersSet() => Model = Value ?? Model;

    private async Task OnValidSubmit(EditContext context)
    {
        await ValueChanged.InvokeAsync(Model);
        await Close();
    }

    /// <summary>
    /// Outside a dialog no close callback cascades in, and closing does nothing.
    /// </summary>
    private Task Close() => OnCloseAsync?.Invoke() ?? Task.CompletedTask;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ValidateForm>(0);
        builder.AddAttribute(1, "Model", Model);
        builder.AddAttribute(2, "OnValidSubmit", (Func<EditContext, Task>)OnValidSubmit);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<BootstrapInput<string>>(0);
            b.AddAttribute(1, "Value", Model.Name);
            b.AddAttribute(2, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Model.Name = v));
            // ValueExpression tells the form which field the input edits, so validation messages
            // for Name appear next to it.
            b.AddAttribute(3, "ValueExpression", (System.Linq.Expressions.Expression<Func<string?>>)(() => Model.Name));
            b.AddAttribute(4, "DisplayText", (string)Localizer["Name"]);
            b.AddAttribute(5, "ShowLabel", true);
            b.CloseComponent();
            // Each switch gets a block of ten sequence numbers, of which AddSwitch uses seq to
            // seq+4, so the two switches and the footer from 30 on never share numbers.
            AddSwitch(b, 10, Localizer["IsDouble"], Model.IsDouble, v => Model.IsDouble = v);
            AddSwitch(b, 20, Localizer["IsSyncRun"], Model.IsSyncRun, v => Model.IsSyncRun = v);
            b.OpenElement(30, "div");
            b.AddAttribute(31, "class", "form-footer text-end mt-3");
            b.OpenComponent<Button>(32);
            b.AddAttribute(33, "Text", (string)Localizer["Cancel"]);
            b.AddAttribute(34, "Color", Color.Secondary);
            b.AddAttribute(35, "OnClickWithoutRender", (Func<Task>)Close);
            b.CloseComponent();
            b.OpenComponent<Button>(36);
            b.AddAttribute(37, "Text", (string)Localizer["Ok"]);
            // A submit button makes the form validate and, on success, run OnValidSubmit.
            b.AddAttribute(38, "ButtonType", ButtonType.Submit);
            b.AddAttribute(39, "class", "ms-2");
            b.CloseComponent();
            b.CloseElement();
        }));
        builder.CloseComponent();
    }

    private void AddSwitch(RenderTreeBuilder b, int seq, string text, bool value, Action<bool> set)
    {
        b.OpenComponent<Switch>(seq);
        b.AddAttribute(seq + 1, "Value", value);
        b.AddAttribute(seq + 2, "ValueChanged", EventCallback.Factory.Create<bool>(this, set));
        b.AddAttribute(seq + 3, "DisplayText", text);
        b.AddAttribute(seq + 4, "ShowLabel", true);
        b.CloseComponent();
    }
}
