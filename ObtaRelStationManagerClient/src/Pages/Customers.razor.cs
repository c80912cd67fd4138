/*
 * Lists customers with a text search, a notification filter and client-side paging.
 * OnInitializedAsync loads every customer and every lift station summary once, and turns the
 * stations into a per-customer count. Each render recomputes FilteredCustomers from the loaded
 * list and the current filter state, sorts it by name, and cuts one page of PageSize rows from it.
 * The setters for page size, search text and filter reset to page 1 whenever their value actually
 * changes. The pager buttons move currentPage within 1 to PageCount, and PageSummary states which
 * rows are visible.
 */
using System.Linq.Expressions;
using System.Net.Http.Json;
using ObtaRel.StationManager.Shared.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObtaRel.StationManager.Client.Pages;

[Route("/customers")]
public class Customers : ComponentBase
{
    [Inject] private HttpClient Http { get; set; } = default!;

    /// <summary>
    /// Null until the first load finishes. The render uses null to show the loading text, and an
    /// empty list to show the "no customers yet" state.
    /// </summary>
    private List<Customer>? customers;
    /// <summary>
    /// Station totals keyed by customer id. Customers without stations have no entry here and read
    /// as 0.
    /// </summary>
    private Dictionary<Guid, int> stationCounts = new();
    private int currentPage = 1;
    private int pageSize = 10;
    private string searchText = string.Empty;
    /// <summary>
    /// One of "All", "On" or "Off", matching the option values of the notification select.
    /// </summary>
    private string notificationFilter = "All";

    /// <summary>
    /// Recomputed on every read, so it always reflects the current search and filter. It is empty
    /// while customers is null.
    /// </summary>
    private IReadOnlyList<Customer> FilteredCustomers => customers?
        .Where(MatchesFilters)
        .OrderBy(customer => customer.Name)
        .ToArray()
        ?? [];

    /// <summary>
    /// One page of FilteredCustomers, based on currentPage and PageSize.
    /// </summary>
    private IReadOnlyList<Customer> PagedCustomers => GetPage(FilteredCustomers, currentPage);

    /// <summary>
    /// These three setters reset to page 1 only when the value changes, because a new page size or
    /// filter can leave currentPage past the last page. Assigning the same value is ignored.
    /// </summary>
    private int PageSize
    {
        get => pageSize;
        set
        {
            if (pageSize == value)
            {
                return;
            }

            pageSize = value;
            ResetPage();
        }
    }

    private string SearchText
    {
        get => searchText;
        set
        {
            if (searchText == value)
            {
                return;
            }

            searchText = value;
            ResetPage();
        }
    }

    private string NotificationFilter
    {
        get => notificationFilter;
        set
        {
            if (notificationFilter == value)
            {
                return;
            }

            notificationFilter = value;
            ResetPage();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder => titleBuilder.AddContent(2, "Customers")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<div class=\"page-heading\"><div><h1>Customers</h1></div>\n    <a class=\"btn btn-primary\" href=\"/customers/new\">New customer</a></div>");

        if (customers == null)
        {
            builder.AddMarkupContent(5, "<p><em>Loading customers...</em></p>");
            return;
        }

        if (customers.Count == 0)
        {
            builder.AddMarkupContent(6, "<div class=\"empty-state\">No customers have been added yet.</div>");
            return;
        }

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "filter-bar customer-filter-bar");

        builder.OpenElement(9, "input");
        builder.AddAttribute(10, "class", "form-control");
        builder.AddAttribute(11, "placeholder", "Search customers...");
        builder.AddAttribute(12, "value", BindConverter.FormatValue(SearchText));
        // Bound to oninput, so each keystroke goes through the SearchText setter and returns the
        // list to page 1.
        builder.AddAttribute(13, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => SearchText = value, SearchText));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n        ");

        builder.OpenComponent<InputSelect<string>>(15);
        builder.AddAttribute(16, "class", "form-select");
        builder.AddComponentParameter(17, "Value", NotificationFilter);
        // The InputSelect writes back through the NotificationFilter setter, so changing the
        // filter also resets the page.
        builder.AddComponentParameter(18, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => NotificationFilter = value));
        builder.AddComponentParameter(19, "ValueExpression", (Expression<Func<string>>)(() => NotificationFilter));
        builder.AddComponentParameter(20, "ChildContent", (RenderFragment)(optionsBuilder =>
        {
            optionsBuilder.AddMarkupContent(21, "<option value=\"All\">All notifications</option>\n            ");
            optionsBuilder.AddMarkupContent(22, "<option value=\"On\">Notifications on</option>\n            ");
            optionsBuilder.AddMarkupContent(23, "<option value=\"Off\">Notifications off</option>");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(24, "\n        ");

        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "class", "btn btn-outline-secondary");
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearFilters));
        builder.AddContent(28, "Clear");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "list-toolbar");
        builder.OpenElement(31, "span");
        builder.AddAttribute(32, "class", "table-note");
        builder.AddContent(33, PageSummary(FilteredCustomers.Count, currentPage));
        builder.CloseElement();
        builder.AddMarkupContent(34, "\n        ");

        builder.OpenElement(35, "label");
        builder.AddAttribute(36, "class", "page-size-control");
        builder.AddMarkupContent(37, "<span>Rows</span>\n            ");
        builder.OpenElement(38, "select");
        builder.AddAttribute(39, "class", "form-select form-select-sm");
        builder.AddAttribute(40, "value", BindConverter.FormatValue(PageSize));
        // The binder parses the selected option text into an int before the PageSize setter runs.
        builder.AddAttribute(41, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => PageSize = value, PageSize));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(42, "option");
        builder.AddAttribute(43, "value", "10");
        builder.AddContent(44, "10");
        builder.CloseElement();
        builder.AddMarkupContent(45, "\n                ");
        builder.OpenElement(46, "option");
        builder.AddAttribute(47, "value", "25");
        builder.AddContent(48, "25");
        builder.CloseElement();
        builder.AddMarkupContent(49, "\n                ");
        builder.OpenElement(50, "option");
        builder.AddAttribute(51, "value", "50");
        builder.AddContent(52, "50");
        builder.CloseElement();
        builder.AddMarkupContent(53, "\n                ");
        builder.OpenElement(54, "option");
        builder.AddAttribute(55, "value", "100");
        builder.AddContent(56, "100");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Checked after the toolbar has rendered, so the filter controls stay usable when nothing
        // matches.
        if (FilteredCustomers.Count == 0)
        {
            builder.AddMarkupContent(57, "<div class=\"empty-state\">No customers match the current filters.</div>");
            return;
        }

        builder.OpenElement(58, "div");
        builder.AddAttribute(59, "class", "table-responsive");
        builder.OpenElement(60, "table");
        builder.AddAttribute(61, "class", "table align-middle");
        builder.AddMarkupContent(62, "<thead><tr><th>Name</th>\n                        <th>Stations</th>\n                        <th>Contacts</th>\n                        <th>Notes</th>\n                        <th></th></tr></thead>\n                ");
        builder.OpenElement(63, "tbody");

        // Each row reuses the same sequence numbers and has no key, so Blazor matches rows by
        // position when the page changes.
        foreach (var customer in PagedCustomers)
        {
            builder.OpenElement(64, "tr");

            builder.OpenElement(65, "td");
            builder.OpenElement(66, "strong");
            builder.AddContent(67, customer.Name);
            builder.CloseElement();
            if (!customer.AlarmNotificationsEnabled)
            {
                builder.AddMarkupContent(68, "<div class=\"mt-1\"><span class=\"badge text-bg-warning\">Notifications off</span></div>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(69, "\n                            ");

            builder.OpenElement(70, "td");
            builder.AddContent(71, GetStationCount(customer.Id));
            builder.CloseElement();
            builder.AddMarkupContent(72, "\n                            ");

            builder.OpenElement(73, "td");
            // Counts only contacts that receive alarm notifications, not every contact.
            builder.AddContent(74, customer.Contacts.Count(contact => contact.ReceivesAlarmNotifications));
            builder.CloseElement();
            builder.AddMarkupContent(75, "\n                            ");

            builder.OpenElement(76, "td");
            builder.AddContent(77, customer.Notes);
            builder.CloseElement();
            builder.AddMarkupContent(78, "\n                            ");

            builder.OpenElement(79, "td");
            builder.AddAttribute(80, "class", "text-end");
            builder.OpenElement(81, "a");
            builder.AddAttribute(82, "class", "btn btn-sm btn-outline-secondary");
            builder.AddAttribute(83, "href", $"/customers/{customer.Id}");
            builder.AddContent(84, "Edit");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddContent(85, RenderPager());
    }

    protected override async Task OnInitializedAsync()
    {
        await LoadCustomers();
    }

    private async Task LoadCustomers()
    {
        // The two requests run one after another. Station counts come from grouping the summaries
        // by CustomerId; for example, three summaries for one customer give that id a count of 3.
        customers = await Http.GetFromJsonAsync<List<Customer>>("api/customers") ?? [];
        var stations = await Http.GetFromJsonAsync<List<LiftStationSummary>>("api/liftstations") ?? [];
        stationCounts = stations
            .GroupBy(station => station.CustomerId)
            .ToDictionary(group => group.Key, group => group.Count());
        // Keeps currentPage within the page count of the freshly loaded list.
        ClampPage();
    }

    private int GetStationCount(Guid customerId)
    {
        return stationCounts.GetValueOrDefault(customerId);
    }

    /// <summary>
    /// Writes the backing fields directly, bypassing the setters, so the page reset is called
    /// explicitly once here.
    /// </summary>
    private void ClearFilters()
    {
        searchText = string.Empty;
        notificationFilter = "All";
        ResetPage();
    }

    private bool MatchesFilters(Customer customer)
    {
        // The notification filter is applied before the search text; "All" passes both of these
        // checks.
        if (notificationFilter == "On" && !customer.AlarmNotificationsEnabled)
        {
            return false;
        }

        if (notificationFilter == "Off" && customer.AlarmNotificationsEnabled)
        {
            return false;
        }

        // A blank or whitespace-only search matches every customer that passed the notification
        // filter.
        if (string.IsNullOrWhiteSpace(searchText))
        {
            return true;
        }

        // A customer matches if the search text appears in the name, the notes, or any contact's
        // name or phone.
        return ContainsSearch(customer.Name)
            || ContainsSearch(customer.Notes)
            || customer.Contacts.Any(contact => ContainsSearch(contact.Name) || ContainsSearch(contact.Phone));
    }

    private bool ContainsSearch(string? value)
    {
        // A case-insensitive ordinal substring test. Null or blank fields never match. The search
        // text is not trimmed, so a leading space must also appear in the field.
        return !string.IsNullOrWhiteSpace(value) && value.Contains(searchText, StringComparison.OrdinalIgnoreCase);
    }

    private void ResetPage()
    {
        currentPage = 1;
    }

    private void ClampPage()
    {
        // PageCount is at least 1 and currentPage starts at 1, so the result stays at least 1 even
        // for an empty list.
        currentPage = Math.Min(currentPage, PageCount(FilteredCustomers.Count));
    }

    private void PreviousPage()
    {
        // Clamped at 1; the Previous button is also disabled on page 1.
        currentPage = Math.Max(1, currentPage - 1);
    }

    private void NextPage()
    {
        // Clamped at the last page of the current filtered list; the Next button is also disabled
        // there.
        currentPage = Math.Min(PageCount(FilteredCustomers.Count), currentPage + 1);
    }

    /// <summary>
    /// For page 3 at PageSize 10, this skips 20 items and takes up to 10, so a list of 23 yields
    /// the last 3.
    /// </summary>
    private IReadOnlyList<T> GetPage<T>(IReadOnlyList<T> items, int page)
    {
        return items
            .Skip((page - 1) * PageSize)
            .Take(PageSize)
            .ToArray();
    }

    private int PageCount(int totalItems)
    {
        // Never returns less than 1, so an empty list still reports one page. For example, 26
        // items at 25 per page gives ceiling(1.04) = 2.
        return Math.Max(1, (int)Math.Ceiling(totalItems / (double)PageSize));
    }

    private string PageSummary(int totalItems, int page)
    {
        if (totalItems == 0)
        {
            return "0 customers";
        }

        // For page 2 at 10 per page with 23 items: first = 11 and last = min(20, 23) = 20, giving
        // "11-20 of 23 customers".
        var first = ((page - 1) * PageSize) + 1;
        var last = Math.Min(page * PageSize, totalItems);
        return $"{first}-{last} of {totalItems} customers";
    }

    /// <summary>
    /// Returns a fragment that is added as content after the table. Previous is disabled on page 1
    /// and Next on the last page of the filtered list; they call PreviousPage and NextPage.
    /// </summary>
    private RenderFragment RenderPager()
    {
        return pagerBuilder =>
        {
            pagerBuilder.OpenElement(86, "div");
            pagerBuilder.AddAttribute(87, "class", "pager-row");

            pagerBuilder.OpenElement(88, "button");
            pagerBuilder.AddAttribute(89, "class", "btn btn-sm btn-outline-secondary");
            pagerBuilder.AddAttribute(90, "type", "button");
            pagerBuilder.AddAttribute(91, "disabled", currentPage <= 1);
            pagerBuilder.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PreviousPage));
            pagerBuilder.AddMarkupContent(93, "\n            Previous\n        ");
            pagerBuilder.CloseElement();
            pagerBuilder.AddMarkupContent(94, "\n        ");

            pagerBuilder.OpenElement(95, "span");
            pagerBuilder.AddAttribute(96, "class", "table-note");
            pagerBuilder.AddContent(97, "Page ");
            pagerBuilder.AddContent(98, currentPage);
            pagerBuilder.AddContent(99, " of ");
            pagerBuilder.AddContent(100, PageCount(FilteredCustomers.Count));
            pagerBuilder.CloseElement();
            pagerBuilder.AddMarkupContent(101, "\n        ");

            pagerBuilder.OpenElement(102, "button");
            pagerBuilder.AddAttribute(103, "class", "btn btn-sm btn-outline-secondary");
            pagerBuilder.AddAttribute(104, "type", "button");
            pagerBuilder.AddAttribute(105, "disabled", currentPage >= PageCount(FilteredCustomers.Count));
            pagerBuilder.AddAttribute(106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextPage));
            pagerBuilder.AddMarkupContent(107, "\n            Next\n        ");
            pagerBuilder.CloseElement();

            pagerBuilder.CloseElement();
        };
    }
}
