/*
 * Renders an editable form for a customer's alarm settings and its ordered list of escalation
 * contacts, building the Blazor render tree by hand instead of from markup. The parent passes in
 * the Customer plus the save status, and every input writes straight back into that Customer
 * object and its contacts. The add, remove and arrow buttons change Customer.Contacts in place,
 * and a contact's position in that list is its escalation step number. On submit, the EditForm's
 * data-annotation validation runs first, then SaveNormalizedCustomer normalizes every phone and
 * raises OnSave only if all of them pass. Cancel is forwarded to the parent's OnCancel.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Linq.Expressions;
using ObtaRel.StationManager.Shared.Models;

namespace ObtaRel.StationManager.Client.Components;

public class CustomerEditor : ComponentBase
{
    /// <summary>
    /// The object being edited. The value setters assign properties on it directly, which compiles
    /// only because Customer is a class, so edits go into the parent's instance. The new() default
    /// keeps it non-null until the parent sets it.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public Customer Customer { get; set; } = new();

    /// <summary>
    /// While true, the submit button is disabled and reads "Saving...". This stops a second submit
    /// while the parent is still saving.
    /// </summary>
    [Parameter]
    public bool IsSaving { get; set; }

    /// <summary>
    /// Shown as a success note under the contact table when it is not null or whitespace.
    /// </summary>
    [Parameter]
    public string? SaveMessage { get; set; }

    /// <summary>
    /// Shown as an error note under the contact table when it is not null or whitespace, above any
    /// phone error.
    /// </summary>
    [Parameter]
    public string? SaveError { get; set; }

    /// <summary>
    /// Raised with no arguments once validation passes and every phone has normalized. The parent
    /// reads the edited Customer itself.
    /// </summary>
    [Parameter]
    public EventCallback OnSave { get; set; }

    [Parameter]
    public EventCallback OnCancel { get; set; }

    /// <summary>
    /// Set only by NormalizeContactPhones when a phone cannot be normalized. It is cleared at the
    /// start of each valid submit and rendered by BuildMessages.
    /// </summary>
    private string? phoneValidationError;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers here and in the helpers rise in source order so the diff can match
        // frames between renders: fields 8–77, heading 93–100, table 102–203, messages 204–212,
        // actions 213–225. New content needs numbers that keep that order.
        builder.OpenComponent<EditForm>(0);
        builder.AddComponentParameter(1, "Model", Customer);
        // OnValidSubmit fires only after the DataAnnotationsValidator accepts the model, so phone
        // normalization never runs on a form that failed annotation checks.
        builder.AddComponentParameter(2, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveNormalizedCustomer));
        // The EditContext argument is ignored. The method group BuildFormContent serves as the
        // RenderFragment for the form body.
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment<EditContext>)(_ => BuildFormContent));
        builder.CloseComponent();
    }

    private void BuildFormContent(RenderTreeBuilder builder)
    {
        // Hooks the model's data-annotation attributes into the EditForm's EditContext, which the
        // ValidationMessage components then read.
        builder.OpenComponent<DataAnnotationsValidator>(4);
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\n    ");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "editor-panel");

        BuildCustomerFields(builder);
        // The jump from 77 to 92 leaves the range used by BuildCustomerFields unshared, so each
        // helper owns its own block of sequence numbers.
        builder.AddMarkupContent(92, "\n\n        ");
        BuildEscalationHeading(builder);
        builder.AddMarkupContent(101, "\n\n        ");
        BuildContactTable(builder);
        BuildMessages(builder);
        BuildFormActions(builder);

        builder.CloseElement();
    }

    private void BuildCustomerFields(RenderTreeBuilder builder)
    {
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "customer-form-grid");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "mb-3 customer-name-field");
        builder.AddMarkupContent(12, "<label class=\"form-label\" for=\"customer-name\">Name</label>\n                ");
        builder.OpenComponent<InputText>(13);
        builder.AddComponentParameter(14, "id", "customer-name");
        builder.AddComponentParameter(15, "class", "form-control");
        builder.AddComponentParameter(16, "Value", Customer.Name);
        // The ValueChanged callbacks are created with this as receiver, so after each change the
        // component re-renders through ComponentBase's event handling.
        builder.AddComponentParameter(17, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Customer.Name = value));
        // ValueExpression tells the input which model field it edits, so validation messages and
        // CSS state attach to Customer.Name.
        builder.AddComponentParameter(18, "ValueExpression", (Expression<Func<string>>)(() => Customer.Name));
        builder.CloseComponent();
        builder.AddMarkupContent(19, "\n                ");
        builder.OpenComponent<ValidationMessage<string>>(20);
        builder.AddComponentParameter(21, "For", (Expression<Func<string>>)(() => Customer.Name));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n            ");

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "mb-3 customer-notes-field");
        builder.AddMarkupContent(25, "<label class=\"form-label\" for=\"customer-notes\">Notes</label>\n                ");
        builder.OpenComponent<InputTextArea>(26);
        builder.AddComponentParameter(27, "id", "customer-notes");
        builder.AddComponentParameter(28, "class", "form-control");
        builder.AddComponentParameter(29, "Value", Customer.Notes);
        builder.AddComponentParameter(30, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Customer.Notes = value));
        builder.AddComponentParameter(31, "ValueExpression", (Expression<Func<string>>)(() => Customer.Notes));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(32, "\n            ");

        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "customer-notifications-field");
        builder.OpenElement(35, "label");
        builder.AddAttribute(36, "class", "form-check customer-notification-switch");
        builder.OpenComponent<InputCheckbox>(37);
        builder.AddComponentParameter(38, "class", "form-check-input");
        builder.AddComponentParameter(39, "Value", Customer.AlarmNotificationsEnabled);
        builder.AddComponentParameter(40, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => Customer.AlarmNotificationsEnabled = value));
        builder.AddComponentParameter(41, "ValueExpression", (Expression<Func<bool>>)(() => Customer.AlarmNotificationsEnabled));
        builder.CloseComponent();
        builder.AddMarkupContent(42, "\n                    ");
        builder.AddMarkupContent(43, "<span class=\"form-check-label\"><strong>Alarm notifications enabled</strong>\n                        <span>When off, alarms still show and record history, but calls and texts are not sent.</span></span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(44, "\n            ");

        // All three delay fields share one helper. Each call is wrapped in its own region, so the
        // outer sequences 45, 61 and 77 only need to be distinct and ascending.
        BuildSecondsField(builder, 45, "repeat-delay", "Repeat delay",
            Customer.RepeatNotificationDelaySeconds,
            value => Customer.RepeatNotificationDelaySeconds = value,
            () => Customer.RepeatNotificationDelaySeconds);
        builder.AddMarkupContent(60, "\n            ");

        BuildSecondsField(builder, 61, "communication-alarm-delay", "Communication alarm delay",
            Customer.CommunicationAlarmDelaySeconds,
            value => Customer.CommunicationAlarmDelaySeconds = value,
            () => Customer.CommunicationAlarmDelaySeconds);
        builder.AddMarkupContent(76, "\n            ");

        BuildSecondsField(builder, 77, "restore-delay", "Restore delay",
            Customer.RestoreDelaySeconds,
            value => Customer.RestoreDelaySeconds = value,
            () => Customer.RestoreDelaySeconds);

        builder.CloseElement();
    }

    /// <summary>
    /// Renders one labelled integer input with a "sec" suffix and its validation message. The
    /// value, the setter and the expression must all refer to the same Customer property, or the
    /// display, the updates and the validation would disagree.
    /// </summary>
    private void BuildSecondsField(RenderTreeBuilder builder, int sequence, string id, string label, int value, Action<int> setValue, Expression<Func<int>> valueExpression)
    {
        // Inside a region, sequence numbers restart at 0, so the 0–14 below can repeat across the
        // three calls without clashing.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        // The id and label are interpolated as raw markup, so they are emitted without HTML
        // encoding.
        builder.AddMarkupContent(1, $"<label class=\"form-label\" for=\"{id}\">{label}</label>\n                ");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "input-group");
        builder.OpenComponent<InputNumber<int>>(4);
        builder.AddComponentParameter(5, "id", id);
        builder.AddComponentParameter(6, "class", "form-control");
        builder.AddComponentParameter(7, "Value", value);
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<int>(this, setValue));
        builder.AddComponentParameter(9, "ValueExpression", valueExpression);
        builder.CloseComponent();
        builder.AddMarkupContent(10, "\n                    ");
        builder.AddMarkupContent(11, "<span class=\"input-group-text\">sec</span>");
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n                ");
        builder.OpenComponent<ValidationMessage<int>>(13);
        builder.AddComponentParameter(14, "For", valueExpression);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void BuildEscalationHeading(RenderTreeBuilder builder)
    {
        builder.OpenElement(93, "div");
        builder.AddAttribute(94, "class", "section-heading");
        builder.AddMarkupContent(95, "<h3>Alarm escalation</h3>\n            ");
        builder.OpenElement(96, "button");
        builder.AddAttribute(97, "type", "button");
        builder.AddAttribute(98, "class", "btn btn-sm btn-outline-primary");
        // Adds a step without a submit, because the button's type is "button". The automatic
        // re-render after the callback shows the new row.
        builder.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddContact));
        builder.AddContent(100, "Add step");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildContactTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "table-responsive contact-table");
        builder.OpenElement(104, "table");
        builder.AddAttribute(105, "class", "table align-middle");
        builder.AddMarkupContent(106, "<thead><tr><th>Step</th>\n                        <th>Name</th>\n                        <th>Phone</th>\n                        <th>Method</th>\n                        <th>Delay before notification</th>\n                        <th>Alarms</th>\n                        <th class=\"text-end\">Remove</th></tr></thead>\n                ");
        builder.OpenElement(107, "tbody");

        // With no contacts, a single note row spans all seven columns, and the loop below renders
        // nothing.
        if (Customer.Contacts.Count == 0)
        {
            builder.AddMarkupContent(108, "<tr><td colspan=\"7\" class=\"table-note\">No escalation contacts have been added.</td></tr>");
        }

        // Every row reuses sequence numbers 109–203 and no key is set. Rows are therefore diffed
        // by position, and after a move or removal the existing row elements are updated with the
        // new contacts' values.
        foreach (var contact in Customer.Contacts)
        {
            BuildContactRow(builder, contact);
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders one escalation row: step number and arrows, name, phone, method, delay, an enable
    /// checkbox and a remove button. Every callback captures the contact object rather than its
    /// index.
    /// </summary>
    private void BuildContactRow(RenderTreeBuilder builder, AlarmContact contact)
    {
        // IndexOf scans the list for each row, so it is found by reference on every render. The
        // result drives the step label and which arrows appear.
        var index = Customer.Contacts.IndexOf(contact);
        // Example with three contacts: index 0 gives up hidden and down shown, index 1 shows both,
        // and index 2 gives up shown and down hidden.
        var canMoveUp = Customer.Contacts.Count > 1 && index > 0;
        var canMoveDown = Customer.Contacts.Count > 1 && index < Customer.Contacts.Count - 1;

        builder.OpenElement(109, "tr");

        builder.OpenElement(110, "td");
        builder.AddAttribute(111, "class", "step-cell");
        builder.OpenElement(112, "div");
        builder.AddAttribute(113, "class", "step-controls");
        builder.OpenElement(114, "span");
        // Steps are shown 1-based, so index 0 displays as step 1.
        builder.AddContent(115, index + 1);
        builder.CloseElement();
        builder.AddMarkupContent(116, "\n                                    ");
        builder.OpenElement(117, "span");
        builder.AddAttribute(118, "class", "step-arrows");
        // Each arrow looks up the contact's position when clicked, not when rendered, and
        // MoveContact ignores a move that would leave the list.
        BuildArrowButton(builder, 119, canMoveUp, "Move up", "Move contact up", "↑", () => MoveContact(contact, -1));
        BuildArrowButton(builder, 127, canMoveDown, "Move down", "Move contact down", "↓", () => MoveContact(contact, 1));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(135, "\n                            ");

        builder.OpenElement(136, "td");
        builder.OpenComponent<InputText>(137);
        builder.AddComponentParameter(138, "class", "form-control");
        builder.AddComponentParameter(139, "placeholder", "Name");
        builder.AddComponentParameter(140, "Value", contact.Name);
        builder.AddComponentParameter(141, "ValueChanged", EventCallback.Factory.Create<string>(this, value => contact.Name = value));
        builder.AddComponentParameter(142, "ValueExpression", (Expression<Func<string>>)(() => contact.Name));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(143, "\n                            ");

        builder.OpenElement(144, "td");
        builder.OpenComponent<InputText>(145);
        builder.AddComponentParameter(146, "class", "form-control");
        builder.AddComponentParameter(147, "type", "tel");
        builder.AddComponentParameter(148, "inputmode", "tel");
        builder.AddComponentParameter(149, "autocomplete", "tel");
        builder.AddComponentParameter(150, "placeholder", "(555) 555-0100");
        // InputText passes unmatched parameters such as onblur to the underlying input element. On
        // leaving the field the phone is tidied at once, but a failure sets no error message at
        // that point.
        builder.AddComponentParameter(151, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => NormalizeContactPhone(contact)));
        builder.AddComponentParameter(152, "Value", contact.Phone);
        builder.AddComponentParameter(153, "ValueChanged", EventCallback.Factory.Create<string>(this, value => contact.Phone = value));
        builder.AddComponentParameter(154, "ValueExpression", (Expression<Func<string>>)(() => contact.Phone));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(155, "\n                            ");

        builder.OpenElement(156, "td");
        builder.OpenComponent<InputSelect<AlarmNotificationMethod>>(157);
        builder.AddComponentParameter(158, "class", "form-select");
        builder.AddComponentParameter(159, "Value", contact.NotificationMethod);
        builder.AddComponentParameter(160, "ValueChanged", EventCallback.Factory.Create<AlarmNotificationMethod>(this, value => contact.NotificationMethod = value));
        builder.AddComponentParameter(161, "ValueExpression", (Expression<Func<AlarmNotificationMethod>>)(() => contact.NotificationMethod));
        // Only Text and Call are offered as options. The option values are the enum members, so
        // the selection binds back to contact.NotificationMethod.
        builder.AddComponentParameter(162, "ChildContent", (RenderFragment)(options =>
        {
            options.OpenElement(163, "option");
            options.AddAttribute(164, "value", AlarmNotificationMethod.Text);
            options.AddContent(165, "Text");
            options.CloseElement();
            options.AddMarkupContent(166, "\n                                    ");
            options.OpenElement(167, "option");
            options.AddAttribute(168, "value", AlarmNotificationMethod.Call);
            options.AddContent(169, "Call");
            options.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(170, "\n                            ");

        builder.OpenElement(171, "td");
        builder.OpenElement(172, "div");
        builder.AddAttribute(173, "class", "input-group contact-delay-input");
        builder.OpenComponent<InputNumber<int>>(174);
        builder.AddComponentParameter(175, "class", "form-control");
        builder.AddComponentParameter(176, "Value", contact.DelaySeconds);
        builder.AddComponentParameter(177, "ValueChanged", EventCallback.Factory.Create<int>(this, value => contact.DelaySeconds = value));
        builder.AddComponentParameter(178, "ValueExpression", (Expression<Func<int>>)(() => contact.DelaySeconds));
        builder.CloseComponent();
        builder.AddMarkupContent(179, "\n                                    ");
        builder.AddMarkupContent(180, "<span class=\"input-group-text\">sec</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(181, "\n                            ");

        builder.OpenElement(182, "td");
        builder.OpenElement(183, "label");
        builder.AddAttribute(184, "class", "form-check contact-alarm-check");
        builder.OpenComponent<InputCheckbox>(185);
        builder.AddComponentParameter(186, "class", "form-check-input");
        builder.AddComponentParameter(187, "Value", contact.ReceivesAlarmNotifications);
        builder.AddComponentParameter(188, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => contact.ReceivesAlarmNotifications = value));
        builder.AddComponentParameter(189, "ValueExpression", (Expression<Func<bool>>)(() => contact.ReceivesAlarmNotifications));
        builder.CloseComponent();
        builder.AddMarkupContent(190, "\n                                    ");
        builder.AddMarkupContent(191, "<span class=\"form-check-label\">Enabled</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(192, "\n                            ");

        builder.OpenElement(193, "td");
        builder.AddAttribute(194, "class", "text-end");
        builder.OpenElement(195, "div");
        builder.AddAttribute(196, "class", "contact-actions");
        builder.OpenElement(197, "button");
        builder.AddAttribute(198, "type", "button");
        builder.AddAttribute(199, "class", "btn btn-sm btn-outline-danger remove-contact-button");
        builder.AddAttribute(200, "title", "Remove contact");
        builder.AddAttribute(201, "aria-label", "Remove contact");
        builder.AddAttribute(202, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveContact(contact)));
        builder.AddMarkupContent(203, "×");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Renders the arrow button when visible, or otherwise an aria-hidden empty span in its place.
    /// The region lets the up and down calls, at 119 and 127, reuse the same inner numbers 0–7.
    /// </summary>
    private void BuildArrowButton(RenderTreeBuilder builder, int sequence, bool visible, string title, string ariaLabel, string symbol, Action onClick)
    {
        builder.OpenRegion(sequence);
        if (visible)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "class", "btn btn-sm btn-outline-secondary arrow-button");
            builder.AddAttribute(3, "title", title);
            builder.AddAttribute(4, "aria-label", ariaLabel);
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            builder.AddMarkupContent(6, symbol);
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(7, "<span class=\"arrow-button-placeholder\" aria-hidden=\"true\"></span>");
        }
        builder.CloseRegion();
    }

    private void BuildMessages(RenderTreeBuilder builder)
    {
        // Success, save error and phone error are checked separately, so more than one note can
        // appear at once.
        if (!string.IsNullOrWhiteSpace(SaveMessage))
        {
            builder.OpenElement(204, "div");
            builder.AddAttribute(205, "class", "table-note command-success mt-3");
            builder.AddContent(206, SaveMessage);
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(SaveError))
        {
            builder.OpenElement(207, "div");
            builder.AddAttribute(208, "class", "table-note command-error mt-3");
            builder.AddContent(209, SaveError);
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(phoneValidationError))
        {
            builder.OpenElement(210, "div");
            builder.AddAttribute(211, "class", "table-note command-error mt-3");
            builder.AddContent(212, phoneValidationError);
            builder.CloseElement();
        }
    }

    private void BuildFormActions(RenderTreeBuilder builder)
    {
        builder.OpenElement(213, "div");
        builder.AddAttribute(214, "class", "form-actions");

        builder.OpenElement(215, "button");
        builder.AddAttribute(216, "class", "btn btn-primary");
        builder.AddAttribute(217, "type", "submit");
        // Blazor omits a boolean attribute when its value is false, so the button is only disabled
        // while IsSaving is true.
        builder.AddAttribute(218, "disabled", IsSaving);
        builder.AddContent(219, IsSaving ? "Saving..." : "Save customer");
        builder.CloseElement();
        builder.AddMarkupContent(220, "\n            ");

        builder.OpenElement(221, "button");
        builder.AddAttribute(222, "class", "btn btn-outline-secondary");
        builder.AddAttribute(223, "type", "button");
        // Wraps the parent's callback so the click is forwarded to OnCancel. Because of type
        // "button", cancelling never submits the form.
        builder.AddAttribute(224, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
        builder.AddContent(225, "Cancel");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void AddContact()
    {
        // New contacts go to the end of the list, so they become the last escalation step, with a
        // 60-second delay before notification.
        Customer.Contacts.Add(new AlarmContact { DelaySeconds = 60 });
    }

    /// <summary>
    /// Removal is by reference, so only this contact object is removed, and later contacts move up
    /// one step.
    /// </summary>
    private void RemoveContact(AlarmContact contact)
    {
        Customer.Contacts.Remove(contact);
    }

    /// <summary>
    /// Moves the contact by direction places by removing it and reinserting it. For [A,B,C], moving
    /// B down gives currentIndex 1 and nextIndex 2; removing gives [A,C], and inserting at 2 gives
    /// [A,C,B]. Moving B up inserts at 0, giving [B,A,C].
    /// </summary>
    private void MoveContact(AlarmContact contact, int direction)
    {
        var currentIndex = Customer.Contacts.IndexOf(contact);
        var nextIndex = currentIndex + direction;

        // A contact that is no longer in the list (index -1), or a move past either end, leaves
        // the list unchanged.
        if (currentIndex < 0 || nextIndex < 0 || nextIndex >= Customer.Contacts.Count)
        {
            return;
        }

        Customer.Contacts.RemoveAt(currentIndex);
        Customer.Contacts.Insert(nextIndex, contact);
    }

    private async Task SaveNormalizedCustomer()
    {
        // Cleared first, so a submit that now passes removes an error left from an earlier
        // attempt.
        phoneValidationError = null;

        // On failure the method returns without raising OnSave, and the error set inside
        // NormalizeContactPhones is rendered on the next render.
        if (!NormalizeContactPhones())
        {
            return;
        }

        await OnSave.InvokeAsync();
    }

    /// <summary>
    /// Normalizes one phone when its field loses focus. A blank phone becomes null. A phone the
    /// formatter rejects stays exactly as typed until submit reports it.
    /// </summary>
    private void NormalizeContactPhone(AlarmContact contact)
    {
        if (string.IsNullOrWhiteSpace(contact.Phone))
        {
            // Whitespace-only input is stored as null rather than as an empty or blank string.
            contact.Phone = null;
            return;
        }

        if (PhoneNumberFormatter.TryNormalizeUsPhone(contact.Phone, out var normalizedPhone))
        {
            contact.Phone = normalizedPhone;
        }
    }

    /// <summary>
    /// Normalizes every contact's phone in list order and returns false at the first one the
    /// formatter rejects. Contacts before that one have already been rewritten in place, and later
    /// contacts are left untouched.
    /// </summary>
    private bool NormalizeContactPhones()
    {
        foreach (var contact in Customer.Contacts)
        {
            if (string.IsNullOrWhiteSpace(contact.Phone))
            {
                contact.Phone = null;
                continue;
            }

            if (PhoneNumberFormatter.TryNormalizeUsPhone(contact.Phone, out var normalizedPhone))
            {
                contact.Phone = normalizedPhone;
                continue;
            }

            // A contact without a name is called "Contact" in the message, so the error still
            // reads sensibly.
            var contactName = string.IsNullOrWhiteSpace(contact.Name) ? "Contact" : contact.Name;
            phoneValidationError = $"{contactName} phone: Enter a 10-digit US number or +1 followed by 10 digits.";
            return false;
        }

        return true;
    }
}
