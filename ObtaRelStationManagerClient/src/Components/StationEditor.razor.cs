using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Linq.Expressions;
using ObtaRel.StationManager.Shared.Models;

namespace ObtaRel.StationManager.Client.Components;

/// <summary>
/// Edits the bound LiftStation in place, as CustomerEditor edits its customer; the parent saves,
/// deletes or discards it.
/// </summary>
public class StationEditor : ComponentBase
{
    /// <summary>
    /// Same new() default as CustomerEditor's Customer, so Station is never null before the parent
    /// binds it.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public LiftStation Station { get; set; } = new();

    /// <summary>
    /// May be null, for example while the list is still loading. The customer select then renders
    /// with no options.
    /// </summary>
    [Parameter]
    public IReadOnlyList<Customer>? Customers { get; set; }

    [Parameter]
    public bool IsSaving { get; set; }

    [Parameter]
    public bool IsDeleting { get; set; }

    [Parameter]
    public string? SaveMessage { get; set; }

    [Parameter]
    public string? SaveError { get; set; }

    [Parameter]
    public EventCallback OnSave { get; set; }

    [Parameter]
    public EventCallback OnDelete { get; set; }

    [Parameter]
    public EventCallback OnCancel { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<EditForm>(0);
        builder.AddComponentParameter(1, "Model", Station);
        // Goes straight to the parent once DataAnnotations validation passes. No other checks or
        // normalization run in this component first.
        builder.AddComponentParameter(2, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, () => OnSave.InvokeAsync()));
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment<EditContext>)(_ => BuildFormContent));
        builder.CloseComponent();
    }

    private void BuildFormContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataAnnotationsValidator>(4);
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\n    ");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "editor-panel");
        builder.OpenElement(8, "h2");
        // A Guid.Empty Id marks a station that has not been saved yet. The same test decides
        // whether the Delete button is rendered.
        builder.AddContent(9, Station.Id == Guid.Empty ? "New station" : "Edit station");
        builder.CloseElement();

        BuildCustomerField(builder);
        // Blocks used here: customer 10 to 22, text regions 30 to 32, polling 40 to 51, check
        // regions 60 to 62, messages 70 to 75 and actions 76 to 95. Regions number their content
        // from 0, so consecutive region starts cannot collide.
        BuildTextField(builder, 30, "station-name", "Name", Station.Name, value => Station.Name = value, () => Station.Name);
        BuildTextField(builder, 31, "station-ip-address", "IP address", Station.IpAddress, value => Station.IpAddress = value, () => Station.IpAddress);
        BuildTextField(builder, 32, "station-location", "Location", Station.Location, value => Station.Location = value, () => Station.Location);
        BuildPollingField(builder);
        BuildCheckField(builder, 60, "Enabled", "Polled and counted against the licence.",
            Station.IsEnabled, value => Station.IsEnabled = value, () => Station.IsEnabled);
        BuildCheckField(builder, 61, "Maintenance mode", "Alarms are not raised and commands are refused.",
            Station.IsInMaintenanceMode, value => Station.IsInMaintenanceMode = value, () => Station.IsInMaintenanceMode);
        BuildCheckField(builder, 62, "Auto-acknowledge alarm on horn silence", "Silencing the horn at the station acknowledges its alarm.",
            Station.AutoAcknowledgeAlarmOnHornSilence, value => Station.AutoAcknowledgeAlarmOnHornSilence = value, () => Station.AutoAcknowledgeAlarmOnHornSilence);
        BuildMessages(builder);
        BuildFormActions(builder);

        builder.CloseElement();
    }

    private void BuildCustomerField(RenderTreeBuilder builder)
    {
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "mb-3");
        builder.AddMarkupContent(12, "<label class=\"form-label\" for=\"station-customer\">Customer</label>\n                ");
        builder.OpenComponent<InputSelect<Guid>>(13);
        builder.AddComponentParameter(14, "id", "station-customer");
        builder.AddComponentParameter(15, "class", "form-select");
        builder.AddComponentParameter(16, "Value", Station.CustomerId);
        builder.AddComponentParameter(17, "ValueChanged", EventCallback.Factory.Create<Guid>(this, value => Station.CustomerId = value));
        builder.AddComponentParameter(18, "ValueExpression", (Expression<Func<Guid>>)(() => Station.CustomerId));
        builder.AddComponentParameter(19, "ChildContent", (RenderFragment)(options =>
        {
            // No empty option is rendered. Once a real customer is chosen, the select cannot
            // return to an unassigned value.
            foreach (var customer in Customers ?? [])
            {
                // Every option reuses sequence numbers 20 to 22 without keys, so Blazor matches
                // options by position when the list changes.
                options.OpenElement(20, "option");
                // Option values are Guid strings, which InputSelect<Guid> parses back into
                // CustomerId.
                options.AddAttribute(21, "value", customer.Id);
                options.AddContent(22, customer.Name);
                options.CloseElement();
            }
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// One labelled text input with its validation message; the region lets every call number its
    /// frames from 0.
    /// </summary>
    private void BuildTextField(RenderTreeBuilder builder, int sequence, string id, string label, string? value, Action<string> setValue, Expression<Func<string?>> valueExpression)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-3");
        builder.AddMarkupContent(2, $"<label class=\"form-label\" for=\"{id}\">{label}</label>\n                ");
        builder.OpenComponent<InputText>(3);
        builder.AddComponentParameter(4, "id", id);
        builder.AddComponentParameter(5, "class", "form-control");
        builder.AddComponentParameter(6, "Value", value);
        builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        builder.AddComponentParameter(8, "ValueExpression", valueExpression);
        builder.CloseComponent();
        // Uses the same expression as the input, so errors for that property appear directly under
        // it.
        builder.OpenComponent<ValidationMessage<string?>>(9);
        builder.AddComponentParameter(10, "For", valueExpression);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void BuildPollingField(RenderTreeBuilder builder)
    {
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "mb-3");
        builder.AddMarkupContent(42, "<label class=\"form-label\" for=\"station-polling-interval\">Polling interval</label>\n                ");
        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "input-group");
        builder.OpenComponent<InputNumber<int>>(45);
        builder.AddComponentParameter(46, "id", "station-polling-interval");
        builder.AddComponentParameter(47, "class", "form-control");
        builder.AddComponentParameter(48, "Value", Station.PollingIntervalSeconds);
        builder.AddComponentParameter(49, "ValueChanged", EventCallback.Factory.Create<int>(this, value => Station.PollingIntervalSeconds = value));
        builder.AddComponentParameter(50, "ValueExpression", (Expression<Func<int>>)(() => Station.PollingIntervalSeconds));
        builder.CloseComponent();
        builder.AddMarkupContent(51, "<span class=\"input-group-text\">sec</span>");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildCheckField(RenderTreeBuilder builder, int sequence, string label, string note, bool value, Action<bool> setValue, Expression<Func<bool>> valueExpression)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "form-check mb-3");
        builder.OpenComponent<InputCheckbox>(2);
        builder.AddComponentParameter(3, "class", "form-check-input");
        builder.AddComponentParameter(4, "Value", value);
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<bool>(this, setValue));
        builder.AddComponentParameter(6, "ValueExpression", valueExpression);
        builder.CloseComponent();
        // label and note are written into raw markup without encoding, so callers must pass plain
        // literal text.
        builder.AddMarkupContent(7, $"\n                    <span class=\"form-check-label\"><strong>{label}</strong>\n                        <span>{note}</span></span>");
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void BuildMessages(RenderTreeBuilder builder)
    {
        if (!string.IsNullOrWhiteSpace(SaveMessage))
        {
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "table-note command-success mt-3");
            builder.AddContent(72, SaveMessage);
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(SaveError))
        {
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "table-note command-error mt-3");
            builder.AddContent(75, SaveError);
            builder.CloseElement();
        }
    }

    private void BuildFormActions(RenderTreeBuilder builder)
    {
        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "class", "form-actions");

        builder.OpenElement(78, "button");
        builder.AddAttribute(79, "class", "btn btn-primary");
        builder.AddAttribute(80, "type", "submit");
        builder.AddAttribute(81, "disabled", IsSaving);
        builder.AddContent(82, IsSaving ? "Saving..." : "Save station");
        builder.CloseElement();
        builder.AddMarkupContent(83, "\n            ");

        // Only a saved station can be deleted.
        if (Station.Id != Guid.Empty)
        {
            builder.OpenElement(84, "button");
            builder.AddAttribute(85, "class", "btn btn-outline-danger");
            builder.AddAttribute(86, "type", "button");
            // Each busy flag disables only its own button. While a delete runs, Save and Cancel
            // remain clickable.
            builder.AddAttribute(87, "disabled", IsDeleting);
            builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnDelete));
            builder.AddContent(89, IsDeleting ? "Deleting..." : "Delete station");
            builder.CloseElement();
            builder.AddMarkupContent(90, "\n            ");
        }

        builder.OpenElement(91, "button");
        builder.AddAttribute(92, "class", "btn btn-outline-secondary");
        // type="button" keeps Cancel from submitting the form. It only notifies the parent, which
        // must drop the in-place edits itself.
        builder.AddAttribute(93, "type", "button");
        builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
        builder.AddContent(95, "Cancel");
        builder.CloseElement();

        builder.CloseElement();
    }
}
