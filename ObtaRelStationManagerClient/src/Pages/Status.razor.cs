/*
 * Renders the station monitoring page as a hand-built Blazor render tree. It loads customers and
 * station statuses over HTTP, then runs a one-second timer that counts down and reloads the
 * statuses every few seconds. Statuses flow through text, status, customer and station filters, a
 * priority sort and paging before rows are drawn. Row buttons send pump, mode, silence and
 * acknowledge commands through one shared sender, which marks the station busy, shows a toast and
 * reloads. A modal editor creates, saves and deletes stations, and Dispose cancels the refresh
 * loop.
 */
using ObtaRel.StationManager.Client.Components;
using ObtaRel.StationManager.Shared.Models;
using System.Linq.Expressions;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObtaRel.StationManager.Client.Pages;

/// <summary>
/// Routable page component. Markup is built in BuildRenderTree rather than in a template, so every
/// element's sequence number must stay fixed at its place in the code.
/// </summary>
[Route("/stations")]
public class Status : ComponentBase, IDisposable
{
    /// <summary>
    /// Supplied by dependency injection. Every load, save, delete and command request goes through
    /// it, using relative API paths.
    /// </summary>
    [Inject] private HttpClient Http { get; set; } = default!;

    /// <summary>
    /// Stays null until the first customer load finishes. An empty list disables the New station
    /// button.
    /// </summary>
    private List<Customer>? customers;
    /// <summary>
    /// Null until the first status load completes. While null, the page renders only the loading
    /// message below the toasts.
    /// </summary>
    private List<StationStatus>? statuses;
    /// <summary>
    /// Model bound to the station editor. It is replaced when a station is opened, created, saved
    /// or deleted.
    /// </summary>
    private LiftStation editingStation = new();
    /// <summary>
    /// Toasts are held newest first, and AddToast keeps at most four of them.
    /// </summary>
    private readonly List<CommandToast> commandToasts = [];
    /// <summary>
    /// Ids of stations with a command in flight. A station's buttons are disabled while its id is
    /// here, and the auto-refresh countdown pauses while the set is not empty.
    /// </summary>
    private readonly HashSet<Guid> busyStations = [];
    private const int AutoRefreshSeconds = 5;
    /// <summary>
    /// Seconds left until the next automatic reload, shown on the Refresh button. Each manual or
    /// command-triggered reload sets it back to AutoRefreshSeconds.
    /// </summary>
    private int autoRefreshRemainingSeconds = AutoRefreshSeconds;
    /// <summary>
    /// Cancelled in Dispose to end the timer loop started in StartAutoRefresh.
    /// </summary>
    private CancellationTokenSource? autoRefreshCts;
    private Task? autoRefreshTask;
    /// <summary>
    /// Set only by visible reloads. It disables the Refresh button and changes its label to
    /// "Refreshing...".
    /// </summary>
    private bool isLoading;
    /// <summary>
    /// Guards against overlapping reloads. If a load is already running, a second call returns at
    /// once without fetching.
    /// </summary>
    private bool isRefreshingStatus;
    /// <summary>
    /// Set by Dispose so that timer ticks arriving after disposal do nothing.
    /// </summary>
    private bool isDisposed;
    private bool isSavingStation;
    private bool isDeletingStation;
    private bool showStationEditor;
    private string? stationSaveMessage;
    private string? stationSaveError;
    /// <summary>
    /// One-based page index. Changing a filter resets it to 1, and a reload clamps it to the last
    /// page.
    /// </summary>
    private int currentPage = 1;
    private int pageSize = 10;
    private string searchText = string.Empty;
    /// <summary>
    /// Each of the three dropdown filters uses "All" to mean no filtering on that field.
    /// </summary>
    private string statusFilter = "All";
    private string customerFilter = "All";
    private string stationFilter = "All";

    /// <summary>
    /// Recomputed on every access from the latest statuses. It is empty when nothing has loaded
    /// yet.
    /// </summary>
    private IReadOnlyList<StationStatus> FilteredStatuses =>
        statuses?
            .Where(MatchesFilters)
            .ToArray() ?? [];

    /// <summary>
    /// Puts the most urgent stations first, using StationPriority from 4 for alarm down to -1 for
    /// disabled. Ties are broken by customer name and then station name. The result is a new array
    /// on each access, so render code that reads it several times also sorts several times.
    /// </summary>
    private IReadOnlyList<StationStatus> OrderedFilteredStatuses =>
        FilteredStatuses
            .OrderByDescending(StationPriority)
            .ThenBy(status => status.CustomerName)
            .ThenBy(status => status.StationName)
            .ToArray();

    /// <summary>
    /// Takes the current page of the sorted list. For example, page 2 with a page size of 10 covers
    /// items 11 to 20.
    /// </summary>
    private IReadOnlyList<StationStatus> PagedStatuses => GetPage(OrderedFilteredStatuses, currentPage);

    /// <summary>
    /// This setter and the filter setters below only write the value and go back to page 1 when the
    /// value actually changes. Without the page reset, a narrower filter could leave the view on a
    /// page past the end of the list.
    /// </summary>
    private int PageSize
    {
        get => pageSize;
        set
        {
            if (pageSize != value)
            {
                pageSize = value;
                ResetPage();
            }
        }
    }

    private string SearchText
    {
        get => searchText;
        set
        {
            if (searchText != value)
            {
                searchText = value;
                ResetPage();
            }
        }
    }

    private string StatusFilter
    {
        get => statusFilter;
        set
        {
            if (statusFilter != value)
            {
                statusFilter = value;
                ResetPage();
            }
        }
    }

    private string CustomerFilter
    {
        get => customerFilter;
        set
        {
            if (customerFilter != value)
            {
                customerFilter = value;
                ResetPage();
            }
        }
    }

    private string StationFilter
    {
        get => stationFilter;
        set
        {
            if (stationFilter != value)
            {
                stationFilter = value;
                ResetPage();
            }
        }
    }

    /// <summary>
    /// Customer names for the dropdown, taken from the loaded statuses. Blank names are dropped,
    /// and names differing only by case collapse into the first one seen.
    /// </summary>
    private IReadOnlyList<string> CustomerOptions =>
        statuses?
            .Select(status => status.CustomerName)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value)
            .ToArray() ?? [];

    /// <summary>
    /// Station names for the dropdown, built the same way as the customer list.
    /// </summary>
    private IReadOnlyList<string> StationOptions =>
        statuses?
            .Select(status => status.StationName)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value)
            .ToArray() ?? [];

    /// <summary>
    /// Builds, in order: the page title, the heading with its action buttons, the toasts, and then
    /// a loading placeholder or the full view. The full view is the editor overlay, the filters,
    /// the toolbar, the table and the pager.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle receives its text through a ChildContent fragment, which the framework writes
        // into the document head.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Stations")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "page-heading");
        builder.AddMarkupContent(5, "<div><h1>Stations</h1></div>");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "page-actions");
        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "class", "btn btn-primary");
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewStation));
        // A new station needs a customer to attach to, so the button stays disabled until at least
        // one customer has loaded.
        builder.AddAttribute(11, "disabled", customers == null || customers.Count == 0);
        builder.AddContent(12, "New station");
        builder.CloseElement();
        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "class", "btn btn-outline-primary");
        // The parameterless overload shows "Refreshing..." and resets the countdown.
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadStatus));
        // The label shows the live countdown, for example "Refresh (3s)". It switches to
        // "Refreshing..." only during a visible reload.
        builder.AddAttribute(16, "disabled", isLoading);
        builder.AddContent(17, isLoading ? "Refreshing..." : $"Refresh ({autoRefreshRemainingSeconds}s)");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The stack is emitted only while toasts exist. Its aria-live attribute lets screen
        // readers announce new messages.
        if (commandToasts.Count > 0)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "toast-stack");
            builder.AddAttribute(22, "aria-live", "polite");
            builder.AddAttribute(23, "aria-atomic", "true");
            foreach (var toast in commandToasts)
            {
                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "command-toast " + (toast.IsError ? "error" : "success"));
                builder.OpenElement(26, "div");
                builder.AddAttribute(27, "class", "command-toast-title");
                builder.AddContent(28, "Command ");
                builder.AddContent(29, toast.IsError ? "failed" : "sent");
                builder.CloseElement();
                builder.OpenElement(30, "div");
                builder.AddContent(31, toast.Text);
                builder.CloseElement();
                builder.OpenElement(32, "button");
                builder.AddAttribute(33, "type", "button");
                builder.AddAttribute(34, "class", "btn-close");
                builder.AddAttribute(35, "aria-label", "Dismiss");
                // The lambda captures this toast's id, so each close button removes only its own
                // toast.
                builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DismissToast(toast.Id)));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // Nothing below the toasts is drawn until statuses exist. This keeps the filters and table
        // from rendering against a null list.
        if (statuses == null)
        {
            builder.AddMarkupContent(39, "<p><em>Loading station status...</em></p>");
            return;
        }

        // The editor is an overlay drawn above the filters and table. Its callbacks route back to
        // SaveStation, DeleteStation and CloseStationEditor on this component.
        if (showStationEditor)
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "editor-overlay");
            builder.AddAttribute(42, "role", "dialog");
            builder.AddAttribute(43, "aria-modal", "true");
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "editor-modal station-editor-modal");
            builder.OpenComponent<StationEditor>(46);
            builder.AddComponentParameter(47, "Station", editingStation);
            builder.AddComponentParameter(48, "Customers", customers);
            builder.AddComponentParameter(49, "IsSaving", isSavingStation);
            builder.AddComponentParameter(50, "IsDeleting", isDeletingStation);
            builder.AddComponentParameter(51, "SaveMessage", stationSaveMessage);
            builder.AddComponentParameter(52, "SaveError", stationSaveError);
            builder.AddComponentParameter(53, "OnSave", EventCallback.Factory.Create(this, SaveStation));
            builder.AddComponentParameter(54, "OnDelete", EventCallback.Factory.Create(this, DeleteStation));
            builder.AddComponentParameter(55, "OnCancel", EventCallback.Factory.Create(this, CloseStationEditor));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "filter-bar monitor-filter-bar");
        builder.OpenElement(58, "input");
        builder.AddAttribute(59, "class", "form-control");
        builder.AddAttribute(60, "placeholder", "Search stations...");
        builder.AddAttribute(61, "value", BindConverter.FormatValue(SearchText));
        // Binding on oninput updates SearchText on each keystroke. The setter then resets to page
        // 1 whenever the text differs.
        builder.AddAttribute(62, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => SearchText = value, SearchText));
        // This marks "value" as the attribute the binder keeps in sync, so the diff does not
        // overwrite what the user is typing.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        // RenderFilterSelect starts its sequence numbers at 0. The region gives each call its own
        // numbering scope, so the three selects do not collide.
        builder.OpenRegion(63);
        // The option values must match the cases in MatchesStatusFilter. Any other value falls
        // through to matching every station.
        RenderFilterSelect(builder, StatusFilter, value => StatusFilter = value, () => StatusFilter, options =>
        {
            options.AddMarkupContent(0, "<option value=\"All\">All statuses</option>");
            options.AddMarkupContent(1, "<option value=\"Alarm\">Alarm</option>");
            options.AddMarkupContent(2, "<option value=\"Online\">Online</option>");
            options.AddMarkupContent(3, "<option value=\"Offline\">Offline</option>");
            options.AddMarkupContent(4, "<option value=\"Disabled\">Disabled</option>");
            options.AddMarkupContent(5, "<option value=\"Unlicensed\">Unlicensed</option>");
            options.AddMarkupContent(6, "<option value=\"CommsDown\">Comms down</option>");
            options.AddMarkupContent(7, "<option value=\"Maintenance\">Maintenance</option>");
            options.AddMarkupContent(8, "<option value=\"Silenced\">Silenced</option>");
        });
        builder.CloseRegion();

        builder.OpenRegion(64);
        RenderFilterSelect(builder, CustomerFilter, value => CustomerFilter = value, () => CustomerFilter, options =>
        {
            options.AddMarkupContent(0, "<option value=\"All\">All customers</option>");
            // Every option here uses the same sequence numbers, which the framework accepts for
            // elements emitted inside a loop.
            foreach (var customerName in CustomerOptions)
            {
                options.OpenElement(1, "option");
                options.AddAttribute(2, "value", customerName);
                options.AddContent(3, customerName);
                options.CloseElement();
            }
        });
        builder.CloseRegion();

        builder.OpenRegion(65);
        RenderFilterSelect(builder, StationFilter, value => StationFilter = value, () => StationFilter, options =>
        {
            options.AddMarkupContent(0, "<option value=\"All\">All stations</option>");
            foreach (var stationName in StationOptions)
            {
                options.OpenElement(1, "option");
                options.AddAttribute(2, "value", stationName);
                options.AddContent(3, stationName);
                options.CloseElement();
            }
        });
        builder.CloseRegion();

        builder.OpenElement(66, "button");
        builder.AddAttribute(67, "class", "btn btn-outline-secondary");
        builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearFilters));
        builder.AddContent(69, "Clear");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "list-toolbar");
        builder.OpenElement(72, "span");
        builder.AddAttribute(73, "class", "table-note");
        // Uses the sorted and filtered count, not the page size. For 23 matches on page 3 of 10
        // rows, it shows "21-23 of 23 stations".
        builder.AddContent(74, PageSummary(OrderedFilteredStatuses.Count, currentPage));
        builder.CloseElement();
        builder.OpenElement(75, "label");
        builder.AddAttribute(76, "class", "page-size-control");
        builder.AddMarkupContent(77, "<span>Rows</span>");
        builder.OpenElement(78, "select");
        builder.AddAttribute(79, "class", "form-select form-select-sm");
        builder.AddAttribute(80, "value", BindConverter.FormatValue(PageSize));
        // The binder parses the chosen text as an int. Assigning PageSize sends the view back to
        // page 1.
        builder.AddAttribute(81, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => PageSize = value, PageSize));
        builder.SetUpdatesAttributeName("value");
        foreach (var size in new[] { "10", "25", "50", "100" })
        {
            builder.OpenElement(82, "option");
            builder.AddAttribute(83, "value", size);
            builder.AddContent(84, size);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(90, "div");
        builder.AddAttribute(91, "class", "table-responsive monitor-grid");
        builder.OpenElement(92, "table");
        builder.AddAttribute(93, "class", "table align-middle monitor-table");
        builder.AddMarkupContent(94,
            "<colgroup><col class=\"status-column\"><col class=\"station-column\"><col class=\"level-column\">" +
            "<col class=\"light-column\"><col class=\"horn-column\"><col class=\"controls-column\"><col class=\"poll-column\"></colgroup>");
        builder.AddMarkupContent(95,
            "<thead><tr><th>Status</th><th>Station</th><th>Level / Floats</th><th>Light</th>" +
            "<th>Horn</th><th>Controls</th><th>Last Poll</th></tr></thead>");
        builder.OpenElement(96, "tbody");
        foreach (var status in PagedStatuses)
        {
            // Each row gets its own region because RenderStationRow numbers its content from 0.
            builder.OpenRegion(97);
            RenderStationRow(builder, status);
            builder.CloseRegion();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The pager is omitted when no stations match.
        if (OrderedFilteredStatuses.Count > 0)
        {
            builder.AddContent(98, RenderPager());
        }
    }

    /// <summary>
    /// Wraps an InputSelect&lt;string&gt; with an explicit value, change callback and value
    /// expression, so three different properties can share one select builder. The caller supplies
    /// the option elements.
    /// </summary>
    private void RenderFilterSelect(
        RenderTreeBuilder builder,
        string value,
        Action<string> setValue,
        Expression<Func<string>> valueExpression,
        RenderFragment options)
    {
        // Sequence numbers start at 0 here, which relies on the caller opening a region around
        // each call.
        builder.OpenComponent<InputSelect<string>>(0);
        builder.AddAttribute(1, "class", "form-select");
        builder.AddComponentParameter(2, "Value", value);
        builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        builder.AddComponentParameter(4, "ValueExpression", valueExpression);
        builder.AddComponentParameter(5, "ChildContent", options);
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds one table row with seven cells: badges, identity, level and floats, light, horn,
    /// controls, and poll details. Cells after the second stay empty for disabled or unlicensed
    /// stations, apart from the poll details.
    /// </summary>
    private void RenderStationRow(RenderTreeBuilder builder, StationStatus status)
    {
        // Row buttons are disabled while a command is in flight for this station. They are also
        // disabled when the station is disabled, unlicensed or in maintenance.
        var isBusy = IsCommandBusy(status.LiftStationId) || !status.IsEnabled || !status.IsLicensed || status.IsInMaintenanceMode;
        var isHornOn = IsActiveTagValue(status, "Alarm Horn");

        builder.OpenElement(0, "tr");
        builder.AddAttribute(1, "class", StationRowClass(status));

        builder.OpenElement(2, "td");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "monitor-badges");
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "badge " + OnlineBadgeClass(status));
        builder.AddContent(7, OnlineBadgeText(status));
        builder.CloseElement();
        // OnlineBadgeText already says "Unlicensed" for any unlicensed station. So a station that
        // is both disabled and unlicensed gets this extra "Disabled" badge, while a licensed,
        // disabled station shows "Disabled" only once.
        if (!status.IsEnabled && !status.IsLicensed)
        {
            builder.AddMarkupContent(8, "<span class=\"badge text-bg-secondary\">Disabled</span>");
        }

        if (status.IsStationAlarmActive)
        {
            builder.AddMarkupContent(9, "<span class=\"badge text-bg-danger\">Alarm</span>");
            // The acknowledge button needs an alarm state id to post against. An active alarm
            // without one shows its badge but no button.
            if (!status.IsStationAlarmAcknowledged && status.StationAlarmStateId is Guid alarmId)
            {
                builder.OpenElement(10, "button");
                builder.AddAttribute(11, "class", "btn btn-sm btn-primary");
                builder.AddAttribute(12, "disabled", isBusy);
                builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AcknowledgeAlarm(status.LiftStationId, alarmId)));
                builder.AddContent(14, "Acknowledge");
                builder.CloseElement();
            }
        }

        if (status.IsStationAlarmSilenced)
        {
            builder.AddMarkupContent(15, "<span class=\"badge text-bg-secondary\">Horn silenced</span>");
        }

        if (status.IsStationAlarmAcknowledged)
        {
            builder.AddMarkupContent(16, "<span class=\"badge text-bg-secondary\">Acknowledged</span>");
        }

        // An active comms alarm replaces the plain "Comms down" badge. The warning below only
        // appears when there is no comms alarm.
        if (status.IsCommunicationAlarmActive)
        {
            builder.AddMarkupContent(17, "<span class=\"badge text-bg-danger\">Comms alarm</span>");
            if (!status.IsCommunicationAlarmAcknowledged && status.CommunicationAlarmStateId is Guid communicationAlarmId)
            {
                builder.OpenElement(18, "button");
                builder.AddAttribute(19, "class", "btn btn-sm btn-primary");
                builder.AddAttribute(20, "disabled", isBusy);
                builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AcknowledgeAlarm(status.LiftStationId, communicationAlarmId)));
                builder.AddContent(22, "Acknowledge comms");
                builder.CloseElement();
            }

            if (status.IsCommunicationAlarmAcknowledged)
            {
                builder.AddMarkupContent(23, "<span class=\"badge text-bg-secondary\">Comms acknowledged</span>");
            }
        }
        else if (status.IsCommunicationDown)
        {
            builder.AddMarkupContent(24, "<span class=\"badge text-bg-warning\">Comms down</span>");
        }

        if (status.IsInMaintenanceMode)
        {
            builder.AddMarkupContent(25, "<span class=\"badge text-bg-warning\">Maintenance</span>");
        }

        if (!status.CustomerAlarmNotificationsEnabled)
        {
            builder.AddMarkupContent(26, "<span class=\"badge text-bg-warning status-badge-note\">Customer notifications off</span>");
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(30, "td");
        builder.AddAttribute(31, "class", "station-cell");
        builder.OpenElement(32, "strong");
        builder.AddContent(33, status.StationName);
        builder.CloseElement();
        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "table-note");
        builder.AddContent(36, status.CustomerName);
        builder.CloseElement();
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "table-note");
        builder.AddContent(39, status.IpAddress);
        builder.CloseElement();
        builder.OpenElement(40, "button");
        builder.AddAttribute(41, "class", "btn btn-sm btn-outline-secondary mt-2");
        builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditStation(status.LiftStationId)));
        builder.AddContent(43, "Edit");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(50, "td");
        builder.AddAttribute(51, "class", "level-cell");
        // Level and float markers need an enabled, licensed station with a successful last poll
        // and at least one tag.
        if (status.IsEnabled && status.IsLicensed && ShouldShowLevelFloats(status))
        {
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "level-stack");
            if (ShouldShowTransducerLevel(status))
            {
                builder.OpenElement(54, "div");
                builder.AddAttribute(55, "class", "level-summary");
                builder.AddMarkupContent(56, "<span>Level</span>");
                builder.OpenElement(57, "strong");
                builder.AddContent(58, GetTagValue(status, "Tank Level", "--"));
                builder.AddContent(59, " ft");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "float-row");
            builder.AddAttribute(62, "aria-label", "Float states");
            foreach (var marker in GetFloatMarkers(status))
            {
                builder.OpenElement(63, "span");
                // Inactive floats get a trailing space and no extra class. Tipped or "On" floats
                // get the "active" class.
                builder.AddAttribute(64, "class", "float-pill " + (marker.IsActive ? "active" : null));
                builder.AddAttribute(65, "title", marker.Label);
                builder.AddContent(66, marker.Number);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();

        builder.OpenElement(70, "td");
        if (status.IsEnabled && status.IsLicensed)
        {
            builder.OpenElement(71, "span");
            // The chip is coloured as danger only when the light tag reads "On" in any case. A
            // missing tag reads as "Off".
            builder.AddAttribute(72, "class", StateChipClass(GetTagValue(status, "Alarm Light", "Off"), "danger") + " light-state-chip");
            builder.AddContent(73, GetTagValue(status, "Alarm Light", "Off"));
            builder.CloseElement();
        }

        builder.CloseElement();

        builder.OpenElement(80, "td");
        if (status.IsEnabled && status.IsLicensed)
        {
            builder.OpenElement(81, "span");
            builder.AddAttribute(82, "class", StateChipClass(GetTagValue(status, "Alarm Horn", "Off"), "warning") + " horn-state-chip");
            builder.AddContent(83, GetTagValue(status, "Alarm Horn", "Off"));
            builder.CloseElement();
            // The silence button only appears while the horn tag reads "On".
            if (isHornOn)
            {
                builder.OpenElement(84, "div");
                builder.AddAttribute(85, "class", "cell-action");
                builder.OpenElement(86, "button");
                builder.AddAttribute(87, "class", "btn btn-sm btn-outline-primary horn-action-button");
                builder.AddAttribute(88, "disabled", isBusy);
                builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SendRemoteSilence(status.LiftStationId)));
                // The label switches to "Sending..." only for a command in flight. It does not
                // change for the other reasons the button is disabled.
                builder.AddContent(90, IsCommandBusy(status.LiftStationId) ? "Sending..." : "Silence");
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.CloseElement();

        builder.OpenElement(100, "td");
        if (status.IsEnabled && status.IsLicensed)
        {
            builder.OpenElement(101, "div");
            builder.AddAttribute(102, "class", "controls-stack");

            builder.OpenRegion(103);
            RenderPumpControl(builder, status, 1, isBusy);
            builder.CloseRegion();

            builder.OpenRegion(104);
            RenderPumpControl(builder, status, 2, isBusy);
            builder.CloseRegion();

            // A missing tag gives "--", which matches none of the mode buttons, so none is
            // highlighted.
            var operationalControl = GetTagValue(status, "Operational Control", "--");
            builder.OpenElement(105, "div");
            builder.AddAttribute(106, "class", "control-row");
            builder.AddMarkupContent(107, "<span>Mode</span>");
            builder.OpenElement(108, "div");
            builder.AddAttribute(109, "class", "btn-group btn-group-sm state-control mode-control");
            builder.AddAttribute(110, "role", "group");
            builder.AddAttribute(111, "aria-label", "Operational Control");
            builder.OpenRegion(112);
            RenderStateButton(builder, StateButtonClass(operationalControl, "Auto"), isBusy, () => SetOperationalControl(status.LiftStationId, "Auto"), "Auto");
            builder.CloseRegion();
            builder.OpenRegion(113);
            RenderStateButton(builder, StateButtonClass(operationalControl, "Float"), isBusy, () => SetOperationalControl(status.LiftStationId, "Float"), "Float");
            builder.CloseRegion();
            builder.OpenRegion(114);
            // Sends "Transducer" as the mode, but the button shows the shorter label "Trans".
            RenderStateButton(builder, StateButtonClass(operationalControl, "Transducer"), isBusy, () => SetOperationalControl(status.LiftStationId, "Transducer"), "Trans");
            builder.CloseRegion();
            builder.CloseElement();
            builder.OpenElement(115, "span");
            builder.AddAttribute(116, "class", "state-chip info selected-mode-chip");
            builder.AddContent(117, GetTagValue(status, "Operation Selected", "--"));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();

        builder.OpenElement(120, "td");
        builder.AddAttribute(121, "class", "poll-cell");
        builder.OpenElement(122, "div");
        builder.AddContent(123, FormatPoll(status));
        builder.CloseElement();
        // The heartbeat line is drawn only when the tag holds a value other than blank or "--".
        var heartbeat = GetPlcHeartbeat(status);
        if (heartbeat != null)
        {
            builder.OpenElement(124, "div");
            builder.AddAttribute(125, "class", "table-note");
            builder.AddContent(126, "PLC heartbeat ");
            builder.AddContent(127, heartbeat);
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(status.LastPollError))
        {
            builder.OpenElement(128, "div");
            builder.AddAttribute(129, "class", "table-note");
            builder.AddContent(130, status.LastPollError);
            builder.CloseElement();
        }

        if (status.LastNotificationAttemptUtc.HasValue)
        {
            builder.OpenElement(131, "div");
            builder.AddAttribute(132, "class", "table-note");
            builder.AddContent(133, "Notification ");
            // Only an explicit true counts as "sent". A false or null success flag, after any
            // attempt, reads as "failed".
            builder.AddContent(134, status.LastNotificationSucceeded == true ? "sent" : "failed");
            builder.AddContent(135, " ");
            builder.AddContent(136, FormatNotificationAttempt(status));
            builder.CloseElement();
        }

        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Draws one pump's row: three HOA buttons, with the one matching the current "Pump N HOA" tag
    /// highlighted, plus a call chip and amps reading. For example, pump 2 reads the tags "Pump 2
    /// HOA", "Pump 2 Running" and "Pump 2 Amps".
    /// </summary>
    private void RenderPumpControl(RenderTreeBuilder builder, StationStatus status, int pumpNumber, bool isBusy)
    {
        var hoaValue = GetTagValue(status, $"Pump {pumpNumber} HOA", "--");
        var runningTag = $"Pump {pumpNumber} Running";

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "control-row");
        builder.OpenElement(2, "span");
        builder.AddContent(3, $"P{pumpNumber}");
        builder.CloseElement();
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "btn-group btn-group-sm state-control compact-control");
        builder.AddAttribute(6, "role", "group");
        builder.AddAttribute(7, "aria-label", $"HOA {pumpNumber} control");
        foreach (var state in new[] { "Hand", "Off", "Auto" })
        {
            builder.OpenRegion(8);
            // The loop variable is captured per iteration, so each button sends its own Hand, Off
            // or Auto state.
            RenderStateButton(builder, StateButtonClass(hoaValue, state), isBusy, () => SetHoa(status.LiftStationId, pumpNumber, state), state);
            builder.CloseRegion();
        }

        builder.CloseElement();
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "pump-status-stack");
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", PumpCallChipClass(status, runningTag));
        builder.OpenElement(13, "span");
        builder.AddContent(14, PumpCallText(status, runningTag));
        builder.CloseElement();
        builder.OpenElement(15, "strong");
        builder.AddContent(16, GetTagValue(status, $"Pump {pumpNumber} Amps", "--"));
        builder.AddContent(17, " A");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shared builder for the HOA and mode buttons. Its callers wrap each call in a region because
    /// numbering starts at 0.
    /// </summary>
    private void RenderStateButton(RenderTreeBuilder builder, string cssClass, bool isDisabled, Func<Task> onClick, string text)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, "disabled", isDisabled);
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddContent(4, text);
        builder.CloseElement();
    }

    /// <summary>
    /// Customers load before statuses so the New station button state is known on first render. The
    /// countdown timer starts only after both loads have completed.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadCustomers();
        await LoadStatus();
        StartAutoRefresh();
    }

    private async Task LoadCustomers()
    {
        // A JSON null body becomes an empty list. That keeps customers non-null, which leaves New
        // station disabled.
        customers = await Http.GetFromJsonAsync<List<Customer>>("api/customers") ?? [];
    }

    /// <summary>
    /// The overload used by the button, by saves, by deletes and by commands. It shows the loading
    /// state and restarts the countdown, even when the guard skipped the fetch.
    /// </summary>
    private async Task LoadStatus()
    {
        await LoadStatus(showLoading: true);
        autoRefreshRemainingSeconds = AutoRefreshSeconds;
    }

    /// <summary>
    /// Fetches all statuses and clamps the page to the new result count. Flags are cleared in
    /// finally, so a failed request does not leave the button stuck on "Refreshing...". The
    /// exception still reaches the caller.
    /// </summary>
    private async Task LoadStatus(bool showLoading)
    {
        if (isRefreshingStatus)
        {
            return;
        }

        isRefreshingStatus = true;
        if (showLoading)
        {
            isLoading = true;
        }

        try
        {
            // A JSON null body is treated as no stations, which moves the page from loading to an
            // empty table.
            statuses = await Http.GetFromJsonAsync<List<StationStatus>>("api/station-status") ?? [];
            // Clamping is needed when stations disappear. For example, if the user is on page 3
            // and the list drops to 12 rows at 10 per page, the page becomes 2.
            ClampPage();
        }
        finally
        {
            if (showLoading)
            {
                isLoading = false;
            }

            isRefreshingStatus = false;
        }
    }

    /// <summary>
    /// The loop's task is kept in a field and not awaited, so the loop runs alongside the page
    /// until Dispose cancels the token.
    /// </summary>
    private void StartAutoRefresh()
    {
        autoRefreshCts = new CancellationTokenSource();
        autoRefreshTask = AutoRefreshLoopAsync(autoRefreshCts.Token);
    }

    /// <summary>
    /// Ticks once a second. Each tick runs on the renderer's dispatcher through InvokeAsync, so
    /// field changes and StateHasChanged do not race with UI event handlers.
    /// </summary>
    private async Task AutoRefreshLoopAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));

        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                // A tick that arrives after disposal is ignored. The next WaitForNextTickAsync
                // then ends the loop once cancellation is seen.
                if (isDisposed)
                {
                    continue;
                }

                await InvokeAsync(async () =>
                {
                    // The countdown holds while any command is in flight. SendCommandAsync reloads
                    // on its own when the command finishes.
                    if (busyStations.Count == 0)
                    {
                        autoRefreshRemainingSeconds--;
                    }

                    // Counting down from 5 reaches 0 on the fifth idle tick. The reload then
                    // happens without the "Refreshing..." state, and the count resets.
                    if (autoRefreshRemainingSeconds <= 0)
                    {
                        try
                        {
                            await LoadStatus(showLoading: false);
                        }
                        catch (Exception)
                        {
                            // A failed reload keeps the last rows; the next interval tries again.
                        }

                        // Resetting happens whether or not the reload succeeded, so a failing API
                        // is retried every interval instead of every second.
                        autoRefreshRemainingSeconds = AutoRefreshSeconds;
                    }

                    StateHasChanged();
                });
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Writes the backing fields directly, bypassing the property setters, and resets the page
    /// once.
    /// </summary>
    private void ClearFilters()
    {
        searchText = string.Empty;
        statusFilter = "All";
        customerFilter = "All";
        stationFilter = "All";
        ResetPage();
    }

    /// <summary>
    /// Starts a blank, enabled station for the first loaded customer. Guid.Empty is used when there
    /// is none, which the disabled button normally prevents. Earlier save messages are cleared.
    /// </summary>
    private void NewStation()
    {
        editingStation = new LiftStation
        {
            CustomerId = customers?.FirstOrDefault()?.Id ?? Guid.Empty,
            IsEnabled = true
        };
        stationSaveMessage = null;
        stationSaveError = null;
        showStationEditor = true;
    }

    /// <summary>
    /// Loads a fresh copy of the station instead of building one from the status row. The editor
    /// opens only if the request returns a station.
    /// </summary>
    private async Task EditStation(Guid id)
    {
        stationSaveMessage = null;
        stationSaveError = null;

        var station = await Http.GetFromJsonAsync<LiftStation>($"api/liftstations/{id}");
        if (station != null)
        {
            editingStation = station;
            showStationEditor = true;
        }
    }

    private void CloseStationEditor()
    {
        showStationEditor = false;
        stationSaveMessage = null;
        stationSaveError = null;
    }

    /// <summary>
    /// Posts the editor's station. On success it takes the server's returned copy when one is sent
    /// back, reloads the statuses and closes the editor. On failure the response body, or a fixed
    /// fallback, becomes the editor's error. Exceptions are shown as their message.
    /// </summary>
    private async Task SaveStation()
    {
        isSavingStation = true;
        stationSaveMessage = null;
        stationSaveError = null;

        try
        {
            var response = await Http.PostAsJsonAsync("api/liftstations", editingStation);
            if (response.IsSuccessStatusCode)
            {
                var savedStation = await response.Content.ReadFromJsonAsync<LiftStation>();
                // An empty or null response body leaves the edited object in place instead of
                // clearing the editor.
                editingStation = savedStation ?? editingStation;
                stationSaveMessage = "Station saved";
                await LoadStatus();
                // The editor closes only after the reload, so the table already shows the saved
                // station when the overlay disappears.
                showStationEditor = false;
            }
            else
            {
                // Error text comes straight from the response body, whatever format the server
                // sends.
                stationSaveError = await response.Content.ReadAsStringAsync();
                if (string.IsNullOrWhiteSpace(stationSaveError))
                {
                    stationSaveError = "Station save failed";
                }
            }
        }
        catch (Exception ex)
        {
            stationSaveError = ex.Message;
        }
        finally
        {
            isSavingStation = false;
        }
    }

    /// <summary>
    /// Deletes the station open in the editor. On success it closes the editor, resets the model,
    /// reloads the statuses and shows a toast. Errors are shown in the editor like save errors.
    /// </summary>
    private async Task DeleteStation()
    {
        // A station that has never been saved has an empty id, so there is nothing on the server
        // to delete.
        if (editingStation.Id == Guid.Empty)
        {
            return;
        }

        isDeletingStation = true;
        stationSaveMessage = null;
        stationSaveError = null;

        try
        {
            // The name is captured before the model is replaced, so the toast can still name the
            // deleted station.
            var deletedStationName = editingStation.Name;
            var response = await Http.DeleteAsync($"api/liftstations/{editingStation.Id}");
            if (response.IsSuccessStatusCode)
            {
                showStationEditor = false;
                editingStation = new LiftStation();
                await LoadStatus();
                AddToast($"{deletedStationName} deleted.");
            }
            else
            {
                stationSaveError = await response.Content.ReadAsStringAsync();
                if (string.IsNullOrWhiteSpace(stationSaveError))
                {
                    stationSaveError = "Station delete failed";
                }
            }
        }
        catch (Exception ex)
        {
            stationSaveError = ex.Message;
        }
        finally
        {
            isDeletingStation = false;
        }
    }

    /// <summary>
    /// The customer and station filters need an exact match ignoring case. The status filter comes
    /// next, and free-text search runs last over several fields. Any failing filter rejects the row
    /// before the search runs.
    /// </summary>
    private bool MatchesFilters(StationStatus status)
    {
        if (customerFilter != "All" &&
            !string.Equals(status.CustomerName, customerFilter, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (stationFilter != "All" &&
            !string.Equals(status.StationName, stationFilter, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (statusFilter != "All" && !MatchesStatusFilter(status))
        {
            return false;
        }

        // Blank or whitespace-only search text matches every row that passed the filters.
        if (string.IsNullOrWhiteSpace(searchText))
        {
            return true;
        }

        // Search is a case-insensitive substring match. Stations with customer notifications off
        // also match text such as "notifications off", and tag values are matched as the raw text
        // of the tag.
        return ContainsSearch(status.StationName) ||
               ContainsSearch(status.CustomerName) ||
               ContainsSearch(status.IpAddress) ||
               ContainsSearch(status.CustomerAlarmNotificationsEnabled ? null : "Customer notifications off") ||
               ContainsSearch(GetTagValue(status, "Tank Level", string.Empty)) ||
               ContainsSearch(GetTagValue(status, "Operational Control", string.Empty)) ||
               ContainsSearch(GetTagValue(status, "Operation Selected", string.Empty)) ||
               ContainsSearch(status.LastPollError) ||
               ContainsSearch(status.LastNotificationError);
    }

    /// <summary>
    /// "Online" and "Offline" only consider enabled, licensed stations. A disabled station
    /// therefore appears under neither, only under "Disabled" or "Unlicensed".
    /// </summary>
    private bool MatchesStatusFilter(StationStatus status) =>
        statusFilter switch
        {
            "Alarm" => status.IsStationAlarmActive || status.IsCommunicationAlarmActive,
            "Online" => status.IsEnabled && status.IsLicensed && status.LastPollSucceeded,
            "Offline" => status.IsEnabled && status.IsLicensed && !status.LastPollSucceeded,
            "Disabled" => !status.IsEnabled,
            "Unlicensed" => !status.IsLicensed,
            "CommsDown" => status.IsCommunicationDown || status.IsCommunicationAlarmActive,
            "Maintenance" => status.IsInMaintenanceMode,
            "Silenced" => status.IsStationAlarmSilenced,
            _ => true
        };

    /// <summary>
    /// Null or blank field values never match. searchText is known to be non-blank here because
    /// MatchesFilters returns earlier otherwise.
    /// </summary>
    private bool ContainsSearch(string? value) =>
        !string.IsNullOrWhiteSpace(value) &&
        value.Contains(searchText, StringComparison.OrdinalIgnoreCase);

    private void ResetPage() => currentPage = 1;

    /// <summary>
    /// Lowers the page only when the list has shrunk. Since PageCount is at least 1, an empty
    /// result still leaves page 1.
    /// </summary>
    private void ClampPage() => currentPage = Math.Min(currentPage, PageCount(OrderedFilteredStatuses.Count));

    private void PreviousPage() => currentPage = Math.Max(1, currentPage - 1);

    /// <summary>
    /// Stops at the last page. For 23 rows at 10 per page, Next from page 3 stays on 3.
    /// </summary>
    private void NextPage() => currentPage = Math.Min(PageCount(OrderedFilteredStatuses.Count), currentPage + 1);

    /// <summary>
    /// Skip and Take with the current page size. A page past the end returns an empty array, not an
    /// error.
    /// </summary>
    private IReadOnlyList<T> GetPage<T>(IReadOnlyList<T> items, int page) =>
        items
            .Skip((page - 1) * PageSize)
            .Take(PageSize)
            .ToArray();

    /// <summary>
    /// Rounds up with a floor of 1. For example, 23 rows at 25 per page gives 1 page, 0 rows gives
    /// 1 page, and 101 rows at 50 per page gives 3 pages.
    /// </summary>
    private int PageCount(int totalItems) =>
        Math.Max(1, (int)Math.Ceiling(totalItems / (double)PageSize));

    /// <summary>
    /// Returns "0 stations" for an empty list, otherwise a range such as "11-20 of 35 stations".
    /// </summary>
    private string PageSummary(int totalItems, int page)
    {
        if (totalItems == 0)
        {
            return "0 stations";
        }

        // The last index is capped at the total, so a short final page reads, for example, "31-35"
        // rather than "31-40".
        var first = ((page - 1) * PageSize) + 1;
        var last = Math.Min(page * PageSize, totalItems);
        return $"{first}-{last} of {totalItems} stations";
    }

    /// <summary>
    /// Returned as a fragment and added as content, so its numbering starts at 0 without colliding
    /// with the main tree. Previous and Next are disabled at the first and last pages.
    /// </summary>
    private RenderFragment RenderPager() => builder =>
    {
        var pageCount = PageCount(OrderedFilteredStatuses.Count);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pager-row");
        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "class", "btn btn-sm btn-outline-secondary");
        builder.AddAttribute(4, "type", "button");
        builder.AddAttribute(5, "disabled", currentPage <= 1);
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PreviousPage));
        builder.AddContent(7, "Previous");
        builder.CloseElement();
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "table-note");
        builder.AddContent(10, "Page ");
        builder.AddContent(11, currentPage);
        builder.AddContent(12, " of ");
        builder.AddContent(13, pageCount);
        builder.CloseElement();
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "class", "btn btn-sm btn-outline-secondary");
        builder.AddAttribute(16, "type", "button");
        builder.AddAttribute(17, "disabled", currentPage >= pageCount);
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextPage));
        builder.AddContent(19, "Next");
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Disabled and unlicensed stations show "Disabled", and stations never polled show "Pending".
    /// Otherwise the poll time is shown in local time, short date and time format, followed by its
    /// duration in milliseconds.
    /// </summary>
    private static string FormatPoll(StationStatus status)
    {
        if (!status.IsEnabled || !status.IsLicensed)
        {
            return "Disabled";
        }

        if (!status.LastPollUtc.HasValue)
        {
            return "Pending";
        }

        return $"{status.LastPollUtc.Value.ToLocalTime():g} - {status.PollDurationMilliseconds} ms";
    }

    /// <summary>
    /// Gives the local attempt time, followed by the error text when there is one. It returns an
    /// empty string when no attempt exists, although the row only calls it after checking for an
    /// attempt.
    /// </summary>
    private static string FormatNotificationAttempt(StationStatus status)
    {
        if (!status.LastNotificationAttemptUtc.HasValue)
        {
            return string.Empty;
        }

        var localTime = status.LastNotificationAttemptUtc.Value.ToLocalTime().ToString("g");
        return string.IsNullOrWhiteSpace(status.LastNotificationError)
            ? localTime
            : $"{localTime} - {status.LastNotificationError}";
    }

    /// <summary>
    /// Posts an empty body to the station's remote-silence endpoint through the shared sender.
    /// </summary>
    private async Task SendRemoteSilence(Guid stationId)
    {
        await SendCommandAsync(stationId, "Remote silence sent", () =>
            Http.PostAsync($"api/station-commands/{stationId}/remote-silence", null));
    }

    /// <summary>
    /// The alarm id comes from the station alarm or the comms alarm, depending on which button was
    /// pressed.
    /// </summary>
    private async Task AcknowledgeAlarm(Guid stationId, Guid alarmId)
    {
        await SendCommandAsync(stationId, "Alarm acknowledged", () =>
            Http.PostAsync($"api/station-commands/{stationId}/acknowledge/{alarmId}", null));
    }

    /// <summary>
    /// The body is a HoaCommand whose State is "Hand", "Off" or "Auto". The pump number goes in the
    /// path.
    /// </summary>
    private async Task SetHoa(Guid stationId, int pumpNumber, string state)
    {
        await SendCommandAsync(stationId, $"Pump {pumpNumber} HOA {state} sent", () =>
            Http.PostAsJsonAsync($"api/station-commands/{stationId}/hoa/{pumpNumber}", new HoaCommand(state)));
    }

    /// <summary>
    /// The body carries "Auto", "Float" or "Transducer", matching the mode buttons.
    /// </summary>
    private async Task SetOperationalControl(Guid stationId, string mode)
    {
        await SendCommandAsync(stationId, $"Mode {mode} sent", () =>
            Http.PostAsJsonAsync($"api/station-commands/{stationId}/operational-control", new OperationalControlCommand(mode)));
    }

    /// <summary>
    /// Common path for every station command. It marks the station busy, awaits the request and
    /// shows a success or error toast, then clears the busy mark and reloads. Errors from the
    /// request become toasts rather than escaping to the caller.
    /// </summary>
    private async Task SendCommandAsync(Guid stationId, string successMessage, Func<Task<HttpResponseMessage>> send)
    {
        // Adding the id disables this station's row buttons and pauses the auto-refresh countdown
        // until the finally block runs.
        busyStations.Add(stationId);

        try
        {
            var response = await send();
            if (response.IsSuccessStatusCode)
            {
                AddToast(successMessage);
            }
            else
            {
                var message = await response.Content.ReadAsStringAsync();
                AddToast(string.IsNullOrWhiteSpace(message) ? "Command failed" : message, isError: true);
            }
        }
        catch (Exception ex)
        {
            AddToast(ex.Message, isError: true);
        }
        finally
        {
            // The busy mark is cleared before the reload, so the reloaded row renders with its
            // buttons enabled. The reload also restarts the countdown.
            busyStations.Remove(stationId);
            await LoadStatus();
        }
    }

    private bool IsCommandBusy(Guid stationId) => busyStations.Contains(stationId);

    private record HoaCommand(string State);

    private record OperationalControlCommand(string Mode);

    private record FloatMarker(int Number, string Label, bool IsActive);

    /// <summary>
    /// Always yields four markers, for floats 1 to 4. A float with no tag reads as "Untipped" and
    /// is inactive.
    /// </summary>
    private static IEnumerable<FloatMarker> GetFloatMarkers(StationStatus status)
    {
        var floats = new[]
        {
            (Tag: "Float 1", Number: 1),
            (Tag: "Float 2", Number: 2),
            (Tag: "Float 3", Number: 3),
            (Tag: "Float 4", Number: 4)
        };

        foreach (var floatItem in floats)
        {
            var value = GetTagValue(status, floatItem.Tag, "Untipped");
            yield return new FloatMarker(floatItem.Number, floatItem.Tag, IsActiveFloatValue(value));
        }
    }

    /// <summary>
    /// Finds the first tag whose name matches exactly, with case counting. If no tag matches, or
    /// the match has a null value, the fallback is returned.
    /// </summary>
    private static string GetTagValue(StationStatus status, string tagName, string fallback) =>
        status.Tags.FirstOrDefault(tag => tag.TagName == tagName)?.Value ?? fallback;

    /// <summary>
    /// Returns null for a missing, blank or "--" heartbeat, which the row treats as "do not show".
    /// </summary>
    private static string? GetPlcHeartbeat(StationStatus status)
    {
        var heartbeat = GetTagValue(status, "PLC Heartbeat", string.Empty);
        return string.IsNullOrWhiteSpace(heartbeat) || heartbeat == "--" ? null : heartbeat;
    }

    /// <summary>
    /// Parses with the current culture's number format. A missing tag reads as "0", and unparsable
    /// text also yields 0.
    /// </summary>
    private static decimal GetNumericTagValue(StationStatus status, string tagName) =>
        decimal.TryParse(GetTagValue(status, tagName, "0"), out var value) ? value : 0;

    /// <summary>
    /// The level is hidden only when the selected operation is "Float", in any case, and the tank
    /// level is 0 or unreadable. For example, "Float" with level "3.2" still shows it, and any
    /// other mode always shows it.
    /// </summary>
    private static bool ShouldShowTransducerLevel(StationStatus status)
    {
        var operationSelected = GetTagValue(status, "Operation Selected", string.Empty);
        return !operationSelected.Equals("Float", StringComparison.OrdinalIgnoreCase) ||
            GetNumericTagValue(status, "Tank Level") != 0;
    }

    /// <summary>
    /// The row also checks enabled and licensed before calling this. Requiring a successful last
    /// poll hides stale levels from a station that has gone offline.
    /// </summary>
    private static bool ShouldShowLevelFloats(StationStatus status) =>
        status.IsEnabled &&
        status.IsLicensed &&
        status.LastPollSucceeded &&
        status.Tags.Count > 0;

    /// <summary>
    /// "Tipped" and "On", ignoring case, count as active. Every other value, including the
    /// "Untipped" fallback, is inactive.
    /// </summary>
    private static bool IsActiveFloatValue(string value) =>
        value.Equals("Tipped", StringComparison.OrdinalIgnoreCase) ||
        value.Equals("On", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Missing tags fall back to "Off", so only an explicit "On" in any case counts as active.
    /// </summary>
    private static bool IsActiveTagValue(StationStatus status, string tagName) =>
        GetTagValue(status, tagName, "Off")
            .Equals("On", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only "On" gets the caller's colour class, such as danger for the light or warning for the
    /// horn. Every other value is muted.
    /// </summary>
    private static string StateChipClass(string value, string activeClass) =>
        value.Equals("On", StringComparison.OrdinalIgnoreCase)
            ? $"state-chip {activeClass}"
            : "state-chip muted";

    /// <summary>
    /// New toasts go to the top. Anything past the fourth is dropped, so a fifth toast pushes out
    /// the oldest one.
    /// </summary>
    private void AddToast(string text, bool isError = false)
    {
        commandToasts.Insert(0, new CommandToast(Guid.NewGuid(), text, isError));

        // RemoveRange counts from index 4, which trims every toast beyond the newest four.
        if (commandToasts.Count > 4)
        {
            commandToasts.RemoveRange(4, commandToasts.Count - 4);
        }
    }

    /// <summary>
    /// An id that is no longer in the list, for example after it was trimmed, is ignored.
    /// </summary>
    private void DismissToast(Guid id)
    {
        var toast = commandToasts.FirstOrDefault(item => item.Id == id);
        if (toast != null)
        {
            commandToasts.Remove(toast);
        }
    }

    private record CommandToast(Guid Id, string Text, bool IsError);

    /// <summary>
    /// Sets the disposed flag first, so any tick already queued does nothing. It then cancels the
    /// token, which ends the timer loop through OperationCanceledException, and disposes the
    /// source.
    /// </summary>
    public void Dispose()
    {
        isDisposed = true;
        autoRefreshCts?.Cancel();
        autoRefreshCts?.Dispose();
    }

    /// <summary>
    /// Highlights the button whose value matches the current tag value ignoring case. For example,
    /// a tag "auto" highlights the Auto button.
    /// </summary>
    private static string StateButtonClass(string currentValue, string buttonValue) =>
        string.Equals(currentValue, buttonValue, StringComparison.OrdinalIgnoreCase)
            ? "btn btn-primary"
            : "btn btn-outline-secondary";

    /// <summary>
    /// The chip is marked active when the pump's running tag reads "On".
    /// </summary>
    private static string PumpCallChipClass(StationStatus status, string tagName) =>
        IsActiveTagValue(status, tagName)
            ? "pump-call-chip active"
            : "pump-call-chip";

    /// <summary>
    /// The text follows the same test as the chip class, so the chip colour and its label stay in
    /// step.
    /// </summary>
    private static string PumpCallText(StationStatus status, string tagName) =>
        IsActiveTagValue(status, tagName)
            ? "Called"
            : "Idle";

    /// <summary>
    /// Sort key where higher sorts first. Checks run in order: disabled or unlicensed is -1, any
    /// active alarm is 4, comms down or failed poll is 3, horn silenced is 2, maintenance is 1,
    /// otherwise 0. For example, a station in maintenance with an active alarm sorts as 4.
    /// </summary>
    private static int StationPriority(StationStatus status)
    {
        if (!status.IsEnabled || !status.IsLicensed)
        {
            return -1;
        }

        if (status.IsStationAlarmActive || status.IsCommunicationAlarmActive)
        {
            return 4;
        }

        if (status.IsCommunicationDown || !status.LastPollSucceeded)
        {
            return 3;
        }

        if (status.IsStationAlarmSilenced)
        {
            return 2;
        }

        return status.IsInMaintenanceMode ? 1 : 0;
    }

    /// <summary>
    /// Uses the same precedence as StationPriority, but has no separate class for a silenced horn.
    /// A silenced station in maintenance gets the maintenance class.
    /// </summary>
    private static string StationRowClass(StationStatus status)
    {
        if (!status.IsEnabled || !status.IsLicensed)
        {
            return "monitor-row disabled";
        }

        if (status.IsStationAlarmActive || status.IsCommunicationAlarmActive)
        {
            return "monitor-row alarm";
        }

        if (status.IsCommunicationDown || !status.LastPollSucceeded)
        {
            return "monitor-row warning";
        }

        return status.IsInMaintenanceMode ? "monitor-row maintenance" : "monitor-row";
    }

    /// <summary>
    /// Grey for disabled or unlicensed stations, green for a successful last poll, red otherwise.
    /// </summary>
    private static string OnlineBadgeClass(StationStatus status)
    {
        if (!status.IsEnabled || !status.IsLicensed)
        {
            return "text-bg-secondary";
        }

        return status.LastPollSucceeded ? "text-bg-success" : "text-bg-danger";
    }

    /// <summary>
    /// The unlicensed check runs first. A station that is both unlicensed and disabled reads
    /// "Unlicensed", and only licensed, disabled stations read "Disabled".
    /// </summary>
    private static string OnlineBadgeText(StationStatus status)
    {
        if (!status.IsLicensed)
        {
            return "Unlicensed";
        }

        if (!status.IsEnabled || !status.IsLicensed)
        {
            return "Disabled";
        }

        if (!status.LastPollSucceeded)
        {
            return "Offline";
        }

        return "Online";
    }
}
