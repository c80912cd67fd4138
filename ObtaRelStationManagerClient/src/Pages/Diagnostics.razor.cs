/*
 * Blazor page that shows license status, edits the Twilio settings, sends a test text or call, and
 * reads live Modbus tag values for a chosen station against a tag map. BuildRenderTree draws every
 * panel by hand from the component's fields. Button and input callbacks run the HTTP methods,
 * which update those same fields, and Blazor re-renders around each callback so busy labels and
 * results appear. OnInitializedAsync loads the license, then the Twilio settings, then the tag map
 * and station list, in that order. License load failures show inline in the license panel; every
 * other outcome, good or bad, goes to a shared stack of at most four toasts.
 */
using ObtaRel.StationManager.Shared.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Linq.Expressions;
using System.Net.Http.Json;
using System.Text.Json;

namespace ObtaRel.StationManager.Client.Pages;

/// <summary>
/// Both routes reach this same component, so the page title and heading read "System" whichever
/// path is used.
/// </summary>
[Route("/diagnostics")]
[Route("/system")]
public class Diagnostics : ComponentBase
{
    /// <summary>
    /// Null means the tag map has not arrived yet, and the table shows its loading text;
    /// OnInitializedAsync turns a JSON null reply into an empty list, so the loading text is not
    /// left up in that case.
    /// </summary>
    private List<PlcTagDefinition>? tags;
    /// <summary>
    /// Null shows "Loading stations..."; an empty list shows the no-stations message. The two
    /// states are kept apart on purpose.
    /// </summary>
    private List<LiftStationSummary>? stations;
    /// <summary>
    /// Guid.Empty means no station is selected; ReadLive returns without a request in that case. It
    /// starts as the first station returned.
    /// </summary>
    private Guid selectedStationId;
    /// <summary>
    /// Set to null at the start of each live read, so the summary line under the read button never
    /// describes an earlier station while a new read runs or after it fails.
    /// </summary>
    private ModbusDiagnosticResult? diagnosticResult;
    private LicenseStatus? licenseStatus;
    private TwilioSettings? twilioSettings;
    /// <summary>
    /// When set, the license panel shows only this error, even if an older licenseStatus is still
    /// held.
    /// </summary>
    private string? licenseError;
    private string? readError;
    private string? twilioTestError;
    private AlarmNotificationMethod twilioTestMethod;
    /// <summary>
    /// Each busy flag below disables its own button and swaps its label. The handlers set the flag
    /// before their first await, so Blazor's render at that yield shows the busy state.
    /// </summary>
    private bool isLoadingLicense;
    private bool isActivating;
    private bool isCheckingLicense;
    private bool isLoadingTwilioSettings;
    private bool isSavingTwilioSettings;
    private bool isReading;
    private bool isSendingTwilioTest;

    /// <summary>
    /// Newest toast first; AddToast trims the list to four entries.
    /// </summary>
    private readonly List<SystemToast> systemToasts = [];
    /// <summary>
    /// Live values from the last successful read, keyed by DsNumber so the tag table can join them
    /// to tag definitions. ReadLive replaces the whole dictionary instead of clearing it.
    /// </summary>
    private Dictionary<int, ModbusDiagnosticTagValue> liveTagsByDsNumber = new();
    /// <summary>
    /// Holds only a newly typed token, kept outside twilioSettings. It is emptied after each load,
    /// save and clear, so an old entry is not sent again with a later save.
    /// </summary>
    private string twilioAuthTokenInput = string.Empty;
    /// <summary>
    /// Pre-filled by LoadLicense and ApplyLicenseActionResponse when the server reports an
    /// activation ID; otherwise it keeps what the user typed.
    /// </summary>
    private string activationIdInput = string.Empty;
    private string twilioTestPhoneNumber = string.Empty;

    [Inject] private HttpClient Http { get; set; } = default!;

    /// <summary>
    /// Picks which license button is drawn: "Check license" once an activation ID is known,
    /// "Activate" before that. It is false while licenseStatus is null.
    /// </summary>
    private bool HasActivatedLicense =>
        !string.IsNullOrWhiteSpace(licenseStatus?.ActivationId);

    /// <summary>
    /// Every Render helper starts its sequence numbers at 0. Each call is wrapped in its own region
    /// so those numbers do not clash. Without the regions, the diff would pair unrelated frames
    /// from different panels.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "System")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "<div class=\"page-heading\"><div><h1>System</h1></div></div>");

        // Toasts are drawn first, above the license panel, so a new message shows at the top of
        // the page.
        builder.OpenRegion(4);
        RenderToasts(builder);
        builder.CloseRegion();

        builder.OpenRegion(5);
        RenderLicensePanel(builder);
        builder.CloseRegion();

        builder.OpenRegion(6);
        RenderTwilioSettingsPanel(builder);
        builder.CloseRegion();

        builder.OpenRegion(7);
        RenderTwilioTestPanel(builder);
        builder.CloseRegion();

        builder.OpenRegion(8);
        RenderLiveReadPanel(builder);
        builder.CloseRegion();

        builder.OpenRegion(9);
        RenderTagTable(builder);
        builder.CloseRegion();
    }

    private void RenderToasts(RenderTreeBuilder builder)
    {
        // With no toasts, not even the container div is emitted.
        if (systemToasts.Count == 0)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "toast-stack");
        // A polite live region lets screen readers announce a new toast without interrupting, and
        // aria-atomic makes them read the whole stack.
        builder.AddAttribute(2, "aria-live", "polite");
        builder.AddAttribute(3, "aria-atomic", "true");

        // Sequence numbers repeat on each pass through the loop, which is the normal pattern for
        // frames built in a loop. The title reads "System notice" for errors and "System updated"
        // otherwise.
        foreach (var toast in systemToasts)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", $"command-toast {(toast.IsError ? "error" : "success")}");

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "command-toast-title");
            builder.AddContent(8, "System ");
            builder.AddContent(9, toast.IsError ? "notice" : "updated");
            builder.CloseElement();

            builder.OpenElement(10, "div");
            builder.AddContent(11, toast.Text);
            builder.CloseElement();

            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "type", "button");
            builder.AddAttribute(14, "class", "btn-close");
            builder.AddAttribute(15, "aria-label", "Dismiss");
            // The C# foreach variable is fresh on each pass, so each close button's lambda
            // captures its own toast's Id.
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DismissToast(toast.Id)));
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderLicensePanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "editor-panel mb-4");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "section-heading compact-heading");
        builder.AddMarkupContent(4, "<h2>License</h2> ");
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "class", "btn btn-outline-primary btn-sm");
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadLicense));
        builder.AddAttribute(8, "disabled", isLoadingLicense);
        builder.AddContent(9, isLoadingLicense ? "Refreshing..." : "Refresh");
        builder.CloseElement();
        builder.CloseElement();

        // Three exclusive states: error text, loading text while licenseStatus is null, or the
        // full summary.
        if (!string.IsNullOrWhiteSpace(licenseError))
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "alert alert-danger mt-3");
            builder.AddContent(12, licenseError);
            builder.CloseElement();
        }
        else if (licenseStatus is null)
        {
            builder.AddMarkupContent(13, "<p><em>Loading license...</em></p>");
        }
        else
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "license-summary");

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", $"license-banner {(licenseStatus.IsValid ? "valid" : "invalid")}");
            builder.OpenElement(18, "div");
            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", $"state-chip {(licenseStatus.IsValid ? "success" : "danger")}");
            builder.AddContent(21, licenseStatus.IsValid ? "Valid" : "Invalid");
            builder.CloseElement();
            builder.AddMarkupContent(22, " ");
            builder.OpenElement(23, "strong");
            builder.AddContent(24, licenseStatus.StatusMessage);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "license-actions");
            builder.OpenElement(27, "div");
            builder.AddMarkupContent(28, "<label class=\"form-label\" for=\"activation-id\">Activation ID</label> ");
            builder.OpenComponent<InputText>(29);
            builder.AddComponentParameter(30, "id", "activation-id");
            builder.AddComponentParameter(31, "class", "form-control");
            builder.AddComponentParameter(32, "placeholder", "XX-0000-0000-0000");
            // Value, ValueChanged and ValueExpression together are what @bind-Value would
            // generate. ValueChanged writes the typed text back to activationIdInput.
            builder.AddComponentParameter(33, "Value", activationIdInput);
            builder.AddComponentParameter(34, "ValueChanged", EventCallback.Factory.Create<string>(this, value => activationIdInput = value));
            builder.AddComponentParameter(35, "ValueExpression", (Expression<Func<string>>)(() => activationIdInput));
            builder.CloseComponent();
            builder.CloseElement();

            // Only one action button is drawn at a time, chosen by HasActivatedLicense.
            if (HasActivatedLicense)
            {
                builder.OpenElement(36, "button");
                builder.AddAttribute(37, "class", "btn btn-primary");
                builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckLicense));
                builder.AddAttribute(39, "disabled", isCheckingLicense);
                builder.AddContent(40, isCheckingLicense ? "Checking..." : "Check license");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(41, "button");
                builder.AddAttribute(42, "class", "btn btn-primary");
                builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ActivateLicense));
                builder.AddAttribute(44, "disabled", isActivating);
                builder.AddContent(45, isActivating ? "Activating..." : "Activate");
                builder.CloseElement();
            }

            builder.CloseElement();

            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "license-details");

            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "license-detail");
            builder.AddMarkupContent(50, "<span>License holder</span> ");
            builder.OpenElement(51, "strong");
            builder.AddContent(52, licenseStatus.LicenseHolder ?? "-");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "license-detail");
            builder.AddMarkupContent(55, "<span>Stations</span> ");
            builder.OpenElement(56, "strong");
            // Reads as enabled count over licensed count. For example, 3 and 5 give "3 / 5
            // enabled", and a null LicensedStations gives "3 / - enabled".
            builder.AddContent(57, licenseStatus.EnabledStations);
            builder.AddContent(58, " / ");
            builder.AddContent(59, licenseStatus.LicensedStations?.ToString() ?? "-");
            builder.AddContent(60, " enabled");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "license-detail");
            builder.AddMarkupContent(63, "<span>Last check-in</span> ");
            builder.OpenElement(64, "strong");
            builder.AddContent(65, FormatDateTime(licenseStatus.LastCheckedUtc));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "class", "license-detail");
            builder.AddMarkupContent(68, "<span>Activation ID</span> ");
            builder.OpenElement(69, "strong");
            builder.AddContent(70, licenseStatus.ActivationId ?? "-");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            // The expiry line appears only when a check-in is due soon or the license is
            // read-only; otherwise the banner and details stand alone.
            if (licenseStatus.IsCheckInDueSoon || licenseStatus.IsReadOnly)
            {
                builder.OpenElement(71, "div");
                builder.AddAttribute(72, "class", "table-note");
                builder.AddContent(73, "Current check-in valid through ");
                builder.AddContent(74, FormatDateTime(licenseStatus.ExpiresUtc));
                builder.AddContent(75, ".");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderTwilioSettingsPanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "editor-panel mb-4");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "section-heading compact-heading");
        builder.AddMarkupContent(4, "<h2>Twilio settings</h2> ");
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "class", "btn btn-outline-primary btn-sm");
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadTwilioSettings));
        builder.AddAttribute(8, "disabled", isLoadingTwilioSettings);
        builder.AddContent(9, isLoadingTwilioSettings ? "Refreshing..." : "Refresh");
        builder.CloseElement();
        builder.CloseElement();

        if (twilioSettings is null)
        {
            builder.AddMarkupContent(10, "<p><em>Loading Twilio settings...</em></p>");
        }
        else
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "row g-3 align-items-end");

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "col-md-2");
            builder.OpenElement(15, "label");
            builder.AddAttribute(16, "class", "form-check customer-notification-switch");
            builder.OpenComponent<InputCheckbox>(17);
            builder.AddComponentParameter(18, "class", "form-check-input");
            // The checkbox and the text inputs below write straight into the twilioSettings
            // object. Nothing reaches the server until Save settings posts it, and a Refresh
            // overwrites unsaved edits.
            builder.AddComponentParameter(19, "Value", twilioSettings.Enabled);
            builder.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => twilioSettings!.Enabled = value));
            builder.AddComponentParameter(21, "ValueExpression", (Expression<Func<bool>>)(() => twilioSettings!.Enabled));
            builder.CloseComponent();
            builder.AddMarkupContent(22, " <span class=\"form-check-label\"><strong>Enabled</strong></span>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "col-md-4");
            builder.AddMarkupContent(25, "<label class=\"form-label\" for=\"twilio-account-sid\">Account SID</label> ");
            builder.OpenComponent<InputText>(26);
            builder.AddComponentParameter(27, "id", "twilio-account-sid");
            builder.AddComponentParameter(28, "class", "form-control");
            builder.AddComponentParameter(29, "Value", twilioSettings.AccountSid);
            builder.AddComponentParameter(30, "ValueChanged", EventCallback.Factory.Create<string>(this, value => twilioSettings!.AccountSid = value));
            builder.AddComponentParameter(31, "ValueExpression", (Expression<Func<string>>)(() => twilioSettings!.AccountSid));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "col-md-3");
            builder.AddMarkupContent(34, "<label class=\"form-label\" for=\"twilio-from-phone\">From phone number</label> ");
            builder.OpenComponent<InputText>(35);
            builder.AddComponentParameter(36, "id", "twilio-from-phone");
            builder.AddComponentParameter(37, "class", "form-control");
            builder.AddComponentParameter(38, "type", "tel");
            builder.AddComponentParameter(39, "inputmode", "tel");
            builder.AddComponentParameter(40, "autocomplete", "tel");
            // InputText passes attributes it does not recognise through to the rendered input, so
            // this onblur handler runs when the field loses focus and rewrites the number into
            // normalized form.
            builder.AddComponentParameter(41, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, NormalizeTwilioFromPhone));
            builder.AddComponentParameter(42, "Value", twilioSettings.FromPhoneNumber);
            builder.AddComponentParameter(43, "ValueChanged", EventCallback.Factory.Create<string>(this, value => twilioSettings!.FromPhoneNumber = value));
            builder.AddComponentParameter(44, "ValueExpression", (Expression<Func<string>>)(() => twilioSettings!.FromPhoneNumber));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "col-md-3");
            builder.AddMarkupContent(47, "<label class=\"form-label\" for=\"twilio-auth-token\">Auth token</label> ");
            builder.OpenComponent<InputText>(48);
            builder.AddComponentParameter(49, "id", "twilio-auth-token");
            builder.AddComponentParameter(50, "class", "form-control");
            builder.AddComponentParameter(51, "type", "password");
            // The saved token is never shown. The placeholder only tells the user whether one
            // exists, and the field itself binds to twilioAuthTokenInput.
            builder.AddComponentParameter(52, "placeholder", twilioSettings.HasAuthToken ? "Saved token unchanged" : "Enter auth token");
            builder.AddComponentParameter(53, "Value", twilioAuthTokenInput);
            builder.AddComponentParameter(54, "ValueChanged", EventCallback.Factory.Create<string>(this, value => twilioAuthTokenInput = value));
            builder.AddComponentParameter(55, "ValueExpression", (Expression<Func<string>>)(() => twilioAuthTokenInput));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "col-md-auto");
            builder.OpenElement(58, "button");
            builder.AddAttribute(59, "class", "btn btn-primary");
            builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveTwilioSettings));
            builder.AddAttribute(61, "disabled", isSavingTwilioSettings);
            builder.AddContent(62, isSavingTwilioSettings ? "Saving..." : "Save settings");
            builder.CloseElement();
            builder.CloseElement();

            // The clear button is drawn only when a token is saved. It shares
            // isSavingTwilioSettings with Save, so both buttons disable together.
            if (twilioSettings.HasAuthToken)
            {
                builder.OpenElement(63, "div");
                builder.AddAttribute(64, "class", "col-md-auto");
                builder.OpenElement(65, "button");
                builder.AddAttribute(66, "class", "btn btn-outline-danger");
                builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearTwilioAuthToken));
                builder.AddAttribute(68, "disabled", isSavingTwilioSettings);
                builder.AddContent(69, "Clear token");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();

            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "table-note mt-3");
            builder.AddContent(72, "Token status: ");
            builder.AddContent(73, twilioSettings.HasAuthToken ? "Saved" : "Not saved");
            builder.AddContent(74, ".");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderTwilioTestPanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "editor-panel mb-4");
        builder.AddMarkupContent(2, "<h2>Twilio test notification</h2> ");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "row g-3 align-items-end");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "col-md-5");
        builder.AddMarkupContent(7, "<label class=\"form-label\" for=\"twilio-test-phone\">To phone number</label> ");
        builder.OpenComponent<InputText>(8);
        builder.AddComponentParameter(9, "id", "twilio-test-phone");
        builder.AddComponentParameter(10, "class", "form-control");
        builder.AddComponentParameter(11, "type", "tel");
        builder.AddComponentParameter(12, "inputmode", "tel");
        builder.AddComponentParameter(13, "autocomplete", "tel");
        builder.AddComponentParameter(14, "placeholder", "(555) 555-0100");
        builder.AddComponentParameter(15, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, NormalizeTwilioTestPhone));
        builder.AddComponentParameter(16, "Value", twilioTestPhoneNumber);
        builder.AddComponentParameter(17, "ValueChanged", EventCallback.Factory.Create<string>(this, value => twilioTestPhoneNumber = value));
        builder.AddComponentParameter(18, "ValueExpression", (Expression<Func<string>>)(() => twilioTestPhoneNumber));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "col-md-3");
        builder.AddMarkupContent(21, "<label class=\"form-label\" for=\"twilio-test-method\">Method</label> ");
        // The option values render as the enum member names, and InputSelect parses the chosen
        // name back into AlarmNotificationMethod.
        builder.OpenComponent<InputSelect<AlarmNotificationMethod>>(22);
        builder.AddComponentParameter(23, "id", "twilio-test-method");
        builder.AddComponentParameter(24, "class", "form-select");
        builder.AddComponentParameter(25, "Value", twilioTestMethod);
        builder.AddComponentParameter(26, "ValueChanged", EventCallback.Factory.Create<AlarmNotificationMethod>(this, value => twilioTestMethod = value));
        builder.AddComponentParameter(27, "ValueExpression", (Expression<Func<AlarmNotificationMethod>>)(() => twilioTestMethod));
        builder.AddComponentParameter(28, "ChildContent", (RenderFragment)(options =>
        {
            options.OpenElement(29, "option");
            options.AddAttribute(30, "value", AlarmNotificationMethod.Text);
            options.AddContent(31, "Text");
            options.CloseElement();
            options.OpenElement(32, "option");
            options.AddAttribute(33, "value", AlarmNotificationMethod.Call);
            options.AddContent(34, "Call");
            options.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "col-md-auto");
        builder.OpenElement(37, "button");
        builder.AddAttribute(38, "class", "btn btn-primary");
        builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendTwilioTest));
        builder.AddAttribute(40, "disabled", isSendingTwilioTest);
        builder.AddContent(41, isSendingTwilioTest ? "Sending..." : "Send test");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderLiveReadPanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "editor-panel mb-4");
        builder.AddMarkupContent(2, "<h2>Live Modbus read</h2>");

        // The selector and read button appear only when at least one station exists. The result
        // summary further down is drawn in every state.
        if (stations is null)
        {
            builder.AddMarkupContent(3, "<p><em>Loading stations...</em></p>");
        }
        else if (stations.Count == 0)
        {
            builder.AddMarkupContent(4, "<p>No stations are available.</p>");
        }
        else
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "row g-3 align-items-end");

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "col-md-6");
            builder.AddMarkupContent(9, "<label class=\"form-label\" for=\"diagnostic-station\">Station</label> ");
            builder.OpenComponent<InputSelect<Guid>>(10);
            builder.AddComponentParameter(11, "id", "diagnostic-station");
            builder.AddComponentParameter(12, "class", "form-select");
            builder.AddComponentParameter(13, "Value", selectedStationId);
            // Option values are station Guids written as strings; InputSelect<Guid> parses the
            // chosen one back into selectedStationId.
            builder.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<Guid>(this, value => selectedStationId = value));
            builder.AddComponentParameter(15, "ValueExpression", (Expression<Func<Guid>>)(() => selectedStationId));
            builder.AddComponentParameter(16, "ChildContent", (RenderFragment)(options =>
            {
                foreach (var station in stations)
                {
                    options.OpenElement(17, "option");
                    options.AddAttribute(18, "value", station.Id);
                    options.AddContent(19, station.Name);
                    options.AddContent(20, " (");
                    options.AddContent(21, station.IpAddress);
                    options.AddContent(22, ")");
                    options.CloseElement();
                }
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "col-md-auto");
            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "class", "btn btn-primary");
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReadLive));
            builder.AddAttribute(28, "disabled", isReading);
            builder.AddContent(29, isReading ? "Reading..." : "Read live");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        if (diagnosticResult is not null)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "mt-3");
            builder.OpenElement(32, "strong");
            builder.AddContent(33, diagnosticResult.StationName);
            builder.CloseElement();
            builder.AddContent(34, " read ");
            builder.AddContent(35, diagnosticResult.Tags.Count);
            builder.AddContent(36, " tags from ");
            builder.AddContent(37, diagnosticResult.IpAddress);
            builder.AddContent(38, ":");
            builder.AddContent(39, diagnosticResult.ModbusPort);
            builder.AddContent(40, " unit ");
            builder.AddContent(41, diagnosticResult.ModbusUnitId);
            builder.AddContent(42, " in ");
            builder.AddContent(43, diagnosticResult.DurationMilliseconds);
            builder.AddContent(44, " ms at ");
            // ReadUtc is converted to local time and shown in the current culture's short date and
            // time pattern.
            builder.AddContent(45, diagnosticResult.ReadUtc.ToLocalTime().ToString("g"));
            builder.AddContent(46, ".");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderTagTable(RenderTreeBuilder builder)
    {
        // Until the tag map loads, only a loading line is drawn and the table is skipped entirely.
        if (tags is null)
        {
            builder.AddMarkupContent(0, "<p><em>Loading tag map...</em></p>");
            return;
        }

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "table-responsive");
        builder.OpenElement(3, "table");
        builder.AddAttribute(4, "class", "table align-middle");
        builder.AddMarkupContent(5, "<thead><tr><th>Tag</th><th>Name</th><th>Direction</th><th>Value Meaning</th><th>Raw</th><th>Value</th><th>Type</th><th>Scale</th><th>Unit</th></tr></thead>");
        builder.OpenElement(6, "tbody");

        // Rows follow the tag map's order. Live values are looked up by DsNumber, so a tag the
        // last read did not return still gets a row, with "-" in the Raw and Value columns.
        foreach (var tag in tags)
        {
            var liveTag = GetLiveTag(tag.DsNumber);

            builder.OpenElement(7, "tr");

            builder.OpenElement(8, "td");
            builder.AddContent(9, tag.Name);
            builder.CloseElement();

            builder.OpenElement(10, "td");
            builder.AddContent(11, tag.Description);
            builder.CloseElement();

            builder.OpenElement(12, "td");
            builder.AddContent(13, tag.Direction);
            builder.CloseElement();

            builder.OpenElement(14, "td");
            builder.AddContent(15, tag.ValueMeaning);
            builder.CloseElement();

            builder.OpenElement(16, "td");
            builder.AddContent(17, liveTag?.RawValue.ToString() ?? "-");
            builder.CloseElement();

            builder.OpenElement(18, "td");
            builder.AddContent(19, liveTag?.DecodedValue ?? "-");
            builder.CloseElement();

            builder.OpenElement(20, "td");
            builder.AddContent(21, tag.DataType);
            builder.CloseElement();

            builder.OpenElement(22, "td");
            builder.AddContent(23, tag.Scale);
            builder.CloseElement();

            builder.OpenElement(24, "td");
            builder.AddContent(25, tag.Unit);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // The two loaders catch their own errors, so a license or Twilio failure does not stop the
        // tag and station fetches that follow. Each await finishes before the next request starts.
        await LoadLicense();
        await LoadTwilioSettings();

        try
        {
            // A JSON null reply becomes an empty list. If the tag request throws, the station
            // request is not attempted and stations stays null.
            tags = await Http.GetFromJsonAsync<List<PlcTagDefinition>>("api/diagnostics/plc-tags") ?? [];
            stations = await Http.GetFromJsonAsync<List<LiftStationSummary>>("api/liftstations") ?? [];
            // The first station is selected by default; with none, the id stays Guid.Empty and
            // ReadLive does nothing.
            selectedStationId = stations.FirstOrDefault()?.Id ?? Guid.Empty;
        }
        catch (Exception error)
        {
            AddToast(error.Message, isError: true);
        }
    }

    private async Task LoadTwilioSettings()
    {
        // twilioSettings is not cleared while loading, so the form stays on screen during a
        // refresh and only the button label changes.
        isLoadingTwilioSettings = true;

        try
        {
            twilioSettings = await Http.GetFromJsonAsync<TwilioSettings>("api/settings/twilio");
            // The token field is emptied on every successful load, including a manual Refresh that
            // discards a typed but unsaved token.
            twilioAuthTokenInput = string.Empty;
        }
        catch (Exception error)
        {
            AddToast(error.Message, isError: true);
        }
        finally
        {
            isLoadingTwilioSettings = false;
        }
    }

    private async Task SaveTwilioSettings()
    {
        // There is no form to save until settings have loaded, so the button cannot act before
        // then.
        if (twilioSettings is null)
        {
            return;
        }

        isSavingTwilioSettings = true;

        try
        {
            // The request carries the current form values plus whatever is in the token field, an
            // empty string included. The placeholder tells the user that a blank field keeps the
            // saved token.
            var request = new TwilioSettingsUpdateRequest
            {
                Enabled = twilioSettings.Enabled,
                AccountSid = twilioSettings.AccountSid,
                AuthToken = twilioAuthTokenInput,
                FromPhoneNumber = twilioSettings.FromPhoneNumber
            };

            var response = await Http.PostAsJsonAsync("api/settings/twilio", request);

            if (response.IsSuccessStatusCode)
            {
                var saved = await response.Content.ReadFromJsonAsync<TwilioSettings>();
                // A reply body that deserializes to null keeps the current form values, so the
                // panel does not fall back to its loading state.
                twilioSettings = saved ?? twilioSettings;
                twilioAuthTokenInput = string.Empty;
                AddToast("Twilio settings saved.", isError: false);
            }
            else
            {
                // On a non-success status, the raw response body is shown as the toast text.
                AddToast(await response.Content.ReadAsStringAsync(), isError: true);
            }
        }
        catch (Exception error)
        {
            AddToast(error.Message, isError: true);
        }
        finally
        {
            isSavingTwilioSettings = false;
        }
    }

    private async Task ClearTwilioAuthToken()
    {
        if (twilioSettings is null)
        {
            return;
        }

        // The same busy flag as Save is used, so neither Save nor Clear can start while the other
        // is running.
        isSavingTwilioSettings = true;

        try
        {
            // ClearAuthToken is set and AuthToken is left unset; the other fields resend the
            // current form values, so any unsaved edits to them are posted too.
            var request = new TwilioSettingsUpdateRequest
            {
                Enabled = twilioSettings.Enabled,
                AccountSid = twilioSettings.AccountSid,
                ClearAuthToken = true,
                FromPhoneNumber = twilioSettings.FromPhoneNumber
            };

            var response = await Http.PostAsJsonAsync("api/settings/twilio", request);

            if (response.IsSuccessStatusCode)
            {
                var saved = await response.Content.ReadFromJsonAsync<TwilioSettings>();
                twilioSettings = saved ?? twilioSettings;
                twilioAuthTokenInput = string.Empty;
                AddToast("Twilio auth token cleared.", isError: false);
            }
            else
            {
                AddToast(await response.Content.ReadAsStringAsync(), isError: true);
            }
        }
        catch (Exception error)
        {
            AddToast(error.Message, isError: true);
        }
        finally
        {
            isSavingTwilioSettings = false;
        }
    }

    private async Task LoadLicense()
    {
        isLoadingLicense = true;
        // The old error is cleared first so the panel can leave the error state. If this load
        // fails too, the new message replaces it.
        licenseError = null;

        try
        {
            licenseStatus = await Http.GetFromJsonAsync<LicenseStatus>("api/license");
            // The input is overwritten only when the server knows an activation ID, so text the
            // user typed before activating is not wiped on refresh.
            if (!string.IsNullOrWhiteSpace(licenseStatus?.ActivationId))
            {
                activationIdInput = licenseStatus.ActivationId;
            }
        }
        catch (Exception error)
        {
            // The failure goes to licenseError and not to a toast, and the panel shows it in place
            // of any status.
            licenseError = error.Message;
        }
        finally
        {
            isLoadingLicense = false;
        }
    }

    private async Task ActivateLicense()
    {
        // A blank or whitespace-only ID is rejected here, and no request is made.
        if (string.IsNullOrWhiteSpace(activationIdInput))
        {
            AddToast("Enter an activation ID.", isError: true);
            return;
        }

        isActivating = true;
        try
        {
            var request = new LicenseActivationRequest
            {
                ActivationId = activationIdInput
            };

            var response = await Http.PostAsJsonAsync("api/license/activate", request);
            // Success and failure handling is shared with CheckLicense through
            // ApplyLicenseActionResponse.
            await ApplyLicenseActionResponse(response, "License activated.");
        }
        catch (Exception error)
        {
            AddToast(error.Message, isError: true);
        }
        finally
        {
            isActivating = false;
        }
    }

    private async Task CheckLicense()
    {
        isCheckingLicense = true;
        try
        {
            // The check is a POST with no body. The response is read the same way as an
            // activation.
            var response = await Http.PostAsync("api/license/check", content: null);
            await ApplyLicenseActionResponse(response, "License checked.");
        }
        catch (Exception error)
        {
            AddToast(error.Message, isError: true);
        }
        finally
        {
            isCheckingLicense = false;
        }
    }

    private async Task ApplyLicenseActionResponse(HttpResponseMessage response, string successMessage)
    {
        // The body is read as a LicenseStatus whatever the HTTP status, because a failed
        // activation or check may still return a status whose StatusMessage explains the failure.
        LicenseStatus? status = null;

        try
        {
            // Only JSON and content-type failures are swallowed, leaving status null. Any other
            // exception reaches the caller's catch and becomes an error toast.
            status = await response.Content.ReadFromJsonAsync<LicenseStatus>();
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            // Keep the HTTP status text and raw body when a failure is not a JSON status payload.
        }

        // Both a success code and a parsed status are required. A 2xx with an empty or unparsable
        // body is reported as a failure.
        if (response.IsSuccessStatusCode && status is not null)
        {
            licenseStatus = status;
            // A status without an activation ID keeps the user's typed input.
            activationIdInput = status.ActivationId ?? activationIdInput;
            AddToast(successMessage, isError: false);
        }
        else
        {
            // A parsed StatusMessage wins over the raw body. licenseStatus is not updated on
            // failure, so the panel keeps showing the last good status.
            var failure = status?.StatusMessage ?? await ReadLicenseActionFailure(response);
            AddToast(failure, isError: true);
        }
    }

    /// <summary>
    /// Builds the fallback failure text. For example, a 503 with an empty body gives "License
    /// server request failed with status 503.", and a 400 with body "bad id" gives "... status 400:
    /// bad id".
    /// </summary>
    private static async Task<string> ReadLicenseActionFailure(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        return string.IsNullOrWhiteSpace(body)
            ? $"License server request failed with status {(int)response.StatusCode}."
            : $"License server request failed with status {(int)response.StatusCode}: {body}";
    }

    private static string FormatDateTime(DateTime? value)
    {
        // A null value shows as "-". ToLocalTime treats an Unspecified kind as UTC before
        // converting, and "g" is the culture's short date and time pattern.
        return value?.ToLocalTime().ToString("g") ?? "-";
    }

    private async Task ReadLive()
    {
        // With no station selected there is nothing to read, and no state is reset.
        if (selectedStationId == Guid.Empty)
        {
            return;
        }

        isReading = true;
        readError = null;
        // The old result and live values are cleared before the request, so the table shows "-"
        // during the read and stays that way if it fails.
        diagnosticResult = null;
        liveTagsByDsNumber = new Dictionary<int, ModbusDiagnosticTagValue>();

        try
        {
            var response = await Http.PostAsync($"api/modbus-diagnostics/{selectedStationId}/read-live", null);

            if (response.IsSuccessStatusCode)
            {
                diagnosticResult = await response.Content.ReadFromJsonAsync<ModbusDiagnosticResult>();
                // A null result leaves an empty dictionary and no toast. ToDictionary throws if
                // two returned tags share a DsNumber; the catch below turns that into an error
                // toast and leaves the values empty.
                liveTagsByDsNumber = diagnosticResult?.Tags.ToDictionary(tag => tag.DsNumber)
                    ?? [];
                if (diagnosticResult is not null)
                {
                    AddToast($"Read {diagnosticResult.Tags.Count} tags from {diagnosticResult.StationName}.", isError: false);
                }
            }
            else
            {
                // For a non-success status, the body text is both kept in readError and shown as a
                // toast.
                readError = await response.Content.ReadAsStringAsync();
                AddToast(readError, isError: true);
            }
        }
        catch (Exception error)
        {
            readError = error.Message;
            AddToast(error.Message, isError: true);
        }
        finally
        {
            isReading = false;
        }
    }

    private ModbusDiagnosticTagValue? GetLiveTag(int dsNumber)
    {
        // Returns null both before any read and for a tag the last read did not include; the table
        // shows "-" for either.
        return liveTagsByDsNumber.TryGetValue(dsNumber, out var tag)
            ? tag
            : null;
    }

    private async Task SendTwilioTest()
    {
        // A blank number is checked first so the user gets a clearer message than the format
        // error.
        if (string.IsNullOrWhiteSpace(twilioTestPhoneNumber))
        {
            twilioTestError = "Enter a destination phone number.";
            AddToast(twilioTestError, isError: true);
            return;
        }

        // The same normalization used on blur is applied here, so the request always carries the
        // normalized form. Input that fails it is rejected with the format hint, and no request is
        // made.
        if (!PhoneNumberFormatter.TryNormalizeUsPhone(twilioTestPhoneNumber, out var normalizedPhoneNumber))
        {
            twilioTestError = "Enter a 10-digit US number or +1 followed by 10 digits.";
            AddToast(twilioTestError, isError: true);
            return;
        }

        // The normalized number is written back so the field shows exactly what was sent.
        twilioTestPhoneNumber = normalizedPhoneNumber;
        isSendingTwilioTest = true;
        twilioTestError = null;

        try
        {
            var request = new TwilioDiagnosticTestRequest
            {
                ToPhoneNumber = normalizedPhoneNumber,
                Method = twilioTestMethod
            };

            var response = await Http.PostAsJsonAsync("api/diagnostics/twilio/test", request);
            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<TwilioDiagnosticTestResult>();
                // Comparing to true also handles a null result, which falls into the failure
                // branch.
                if (result?.Succeeded == true)
                {
                    // The test can succeed while escalation is switched off. For example, a Text
                    // test to a number with TwilioEnabled false gives "Text test sent to … Alarm
                    // escalation notifications are still disabled."
                    var settingsNote = result.TwilioEnabled
                        ? string.Empty
                        : " Alarm escalation notifications are still disabled.";
                    AddToast($"{result.Method} test sent to {result.ToPhoneNumber}.{settingsNote}", isError: false);
                }
                else
                {
                    // If the result is null, the message falls back to the method chosen on the
                    // page and the text "Unknown error.".
                    AddToast($"{result?.Method.ToString() ?? twilioTestMethod.ToString()} test failed: {result?.Error ?? "Unknown error."}", isError: true);
                }
            }
            else
            {
                twilioTestError = await response.Content.ReadAsStringAsync();
                AddToast(twilioTestError, isError: true);
            }
        }
        catch (Exception error)
        {
            twilioTestError = error.Message;
            AddToast(error.Message, isError: true);
        }
        finally
        {
            isSendingTwilioTest = false;
        }
    }

    private void NormalizeTwilioTestPhone()
    {
        // Runs on blur. The field is rewritten only when normalization succeeds, so invalid text
        // stays as typed for the user to correct; SendTwilioTest reports it later.
        if (PhoneNumberFormatter.TryNormalizeUsPhone(twilioTestPhoneNumber, out var normalizedPhoneNumber))
        {
            twilioTestPhoneNumber = normalizedPhoneNumber;
        }
    }

    private void NormalizeTwilioFromPhone()
    {
        // The guard covers a blur before settings have loaded. Like the test field, an unparsable
        // number is left untouched.
        if (twilioSettings is not null
            && PhoneNumberFormatter.TryNormalizeUsPhone(twilioSettings.FromPhoneNumber, out var normalizedPhoneNumber))
        {
            twilioSettings.FromPhoneNumber = normalizedPhoneNumber;
        }
    }

    private void AddToast(string text, bool isError)
    {
        // New toasts go to the front. For example, a fifth toast makes the count 5, and
        // RemoveRange(4, 1) drops the oldest. Toasts stay until dismissed or pushed out.
        systemToasts.Insert(0, new SystemToast(Guid.NewGuid(), text, isError));
        if (systemToasts.Count > 4)
        {
            systemToasts.RemoveRange(4, systemToasts.Count - 4);
        }
    }

    private void DismissToast(Guid id)
    {
        // Matching by Id removes exactly one toast even when several share text and kind. An
        // unknown Id does nothing.
        var toast = systemToasts.FirstOrDefault(item => item.Id == id);
        if (toast is not null)
        {
            systemToasts.Remove(toast);
        }
    }

    /// <summary>
    /// The Guid Id makes every toast distinct under record equality, which is what lets
    /// DismissToast and List.Remove target a single entry.
    /// </summary>
    private sealed record SystemToast(Guid Id, string Text, bool IsError);
}
