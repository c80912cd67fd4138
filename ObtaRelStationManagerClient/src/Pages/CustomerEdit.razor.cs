/*
 * Edits or creates one customer record. OnParametersSetAsync clears the status messages, then
 * either builds a blank customer or fetches the existing one from api/customers/{id}.
 * BuildRenderTree then shows a loading line, a load error, or the CustomerEditor, plus a delete
 * panel for a loaded customer. SaveCustomer and DeleteCustomer call the same API and navigate back
 * to the list on success. On failure they put the response body or the exception text into
 * saveError, which the editor displays. The isSaving and isDeleting flags disable the delete
 * button while either request is running.
 */
using System.Net;
using System.Net.Http.Json;
using ObtaRel.StationManager.Client.Components;
using ObtaRel.StationManager.Shared.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObtaRel.StationManager.Client.Pages;

[Route("/customers/new")]
[Route("/customers/{CustomerId:guid}")]
public class CustomerEdit : ComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private HttpClient Http { get; set; } = default!;

    [Parameter] public Guid CustomerId { get; set; }

    private Customer customer = new();
    private bool isLoading;
    private bool isSaving;
    private bool isDeleting;
    /// <summary>
    /// Arms the two-click delete. The first click only sets this flag, which turns the button solid
    /// red with "Confirm delete"; the second click sends the request.
    /// </summary>
    private bool confirmDelete;
    private string? loadError;
    private string? saveMessage;
    private string? saveError;

    /// <summary>
    /// The title comes from the model's Id being Guid.Empty, not from the route parameter.
    /// </summary>
    private string PageTitleText => customer.Id == Guid.Empty ? "New customer" : "Edit customer";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder => titleBuilder.AddContent(2, PageTitleText)));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-heading");
        builder.OpenElement(6, "div");
        builder.OpenElement(7, "h1");
        builder.AddContent(8, PageTitleText);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n    ");
        builder.AddMarkupContent(10, "<a class=\"btn btn-outline-secondary\" href=\"/customers\">Back to customers</a>");
        builder.CloseElement();

        // While loading, only the heading and the back link render. The early return keeps the
        // editor from binding a half-loaded model.
        if (isLoading)
        {
            builder.AddMarkupContent(11, "<p><em>Loading customer...</em></p>");
            return;
        }

        // A load error replaces the form entirely, so a customer that failed to load cannot be
        // edited or saved.
        if (!string.IsNullOrWhiteSpace(loadError))
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "empty-state");
            builder.AddContent(14, loadError);
            builder.CloseElement();
            return;
        }

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "customer-edit-layout");

        builder.OpenComponent<CustomerEditor>(17);
        builder.AddComponentParameter(18, "Customer", customer);
        builder.AddComponentParameter(19, "IsSaving", isSaving);
        builder.AddComponentParameter(20, "SaveMessage", saveMessage);
        builder.AddComponentParameter(21, "SaveError", saveError);
        builder.AddComponentParameter(22, "OnSave", EventCallback.Factory.Create(this, SaveCustomer));
        builder.AddComponentParameter(23, "OnCancel", EventCallback.Factory.Create(this, BackToCustomers));
        builder.CloseComponent();

        // The delete panel appears only for a customer with a non-empty Id, which in practice
        // means one returned by the API.
        if (customer.Id != Guid.Empty)
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "danger-zone");
            builder.AddMarkupContent(26, "<div><h2>Delete customer</h2>\n                    <p>Customers can only be deleted after their stations are deleted or moved.</p></div>\n                ");
            builder.OpenElement(27, "button");
            builder.AddAttribute(28, "class", "btn " + (confirmDelete ? "btn-danger" : "btn-outline-danger"));
            builder.AddAttribute(29, "type", "button");
            builder.AddAttribute(30, "disabled", isSaving || isDeleting);
            builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteCustomer));
            builder.AddContent(32, isDeleting ? "Deleting..." : confirmDelete ? "Confirm delete" : "Delete customer");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// A blank customer with one alarm contact whose DelaySeconds is 60, so the editor starts with
    /// a contact row ready to fill in.
    /// </summary>
    private static Customer NewCustomer()
    {
        return new Customer
        {
            Contacts = [new AlarmContact { DelaySeconds = 60 }]
        };
    }

    /// <summary>
    /// Runs whenever parameters are set, so messages and any armed delete confirmation from the
    /// previous state are cleared before the new customer is shown. A CustomerId of Guid.Empty
    /// takes the new-customer path without any request.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        saveMessage = null;
        saveError = null;
        loadError = null;
        confirmDelete = false;

        if (CustomerId == Guid.Empty)
        {
            customer = NewCustomer();
            return;
        }

        // Set before the await so that the render Blazor performs when the fetch yields shows the
        // loading text.
        isLoading = true;
        try
        {
            var loadedCustomer = await Http.GetFromJsonAsync<Customer>($"api/customers/{CustomerId}");
            // A null JSON body falls back to a blank customer.
            customer = loadedCustomer ?? NewCustomer();
        }
        catch (HttpRequestException exc)
        {
            // GetFromJsonAsync throws HttpRequestException for non-success status codes. A 404
            // gets a friendly message; any other code shows the exception text.
            loadError = exc.StatusCode == HttpStatusCode.NotFound
                ? "Customer was not found."
                : exc.Message;
        }
        catch (Exception exc)
        {
            loadError = exc.Message;
        }
        finally
        {
            isLoading = false;
        }
    }

    /// <summary>
    /// Posts the whole model to api/customers for both new and existing customers. Success leaves
    /// the page; failure stays and shows the server's response body, or a fixed text if the body is
    /// blank.
    /// </summary>
    private async Task SaveCustomer()
    {
        isSaving = true;
        saveMessage = null;
        saveError = null;

        try
        {
            var response = await Http.PostAsJsonAsync("api/customers", customer);
            if (response.IsSuccessStatusCode)
            {
                Navigation.NavigateTo("/customers");
                return;
            }

            saveError = await response.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(saveError))
            {
                saveError = "Customer save failed";
            }
        }
        catch (Exception exc)
        {
            saveError = exc.Message;
        }
        finally
        {
            // The finally block also runs after the successful navigation return, so the flag is
            // cleared on every path.
            isSaving = false;
        }
    }

    private void BackToCustomers()
    {
        Navigation.NavigateTo("/customers");
    }

    /// <summary>
    /// The first call only arms confirmDelete and returns; a second call while armed sends the
    /// DELETE for customer.Id. Error reporting reuses saveError, so the message appears in the
    /// editor.
    /// </summary>
    private async Task DeleteCustomer()
    {
        if (!confirmDelete)
        {
            confirmDelete = true;
            return;
        }

        isDeleting = true;
        saveMessage = null;
        saveError = null;

        try
        {
            var response = await Http.DeleteAsync($"api/customers/{customer.Id}");
            if (response.IsSuccessStatusCode)
            {
                Navigation.NavigateTo("/customers");
                return;
            }

            saveError = await response.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(saveError))
            {
                saveError = "Customer delete failed";
            }
        }
        catch (Exception exc)
        {
            saveError = exc.Message;
        }
        finally
        {
            isDeleting = false;
            // Reset in every outcome, so after a failed delete the user must click twice again to
            // retry.
            confirmDelete = false;
        }
    }
}
