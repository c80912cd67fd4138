using System.Net;
using System.Net.Http.Json;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using ObtaRel.StationManager.Client.Pages;
using ObtaRel.StationManager.Server.Services;
using ObtaRel.StationManager.Shared.Models;

namespace ObtaRel.StationManager.Tests;

public class CustomerTests
{
    /// <summary>
    /// The same text comes back from every refused write, deletes included.
    /// </summary>
    private const string NoLicenseMessage = "No readable license file was found.";

    [Fact]
    public async Task CustomersPageListsStoredCustomersAndFiltersBySearchText()
    {
        using var factory = new StationManagerFactory();
        factory.Seed("Riverside Utilities", configure: customer => customer.Contacts.Add(new AlarmContact { Name = "Dana", Phone = "555-555-0100" }));
        factory.Seed("Hilltop Sewer District");
        await using var context = new BunitContext();
        // The page's HttpClient comes from the factory, so its requests reach the test server.
        context.Services.AddSingleton(factory.CreateClient());

        var page = context.Render<Customers>();
        // The page loads its rows asynchronously, so the count is retried until it settles.
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll("tbody tr").Count));

        // A contact's phone is searched too; the stored phone is in E.164 form.
        page.Find("input[placeholder='Search customers...']").Input("+1555555");
        var row = Assert.Single(page.FindAll("tbody tr"));
        Assert.Contains("Riverside Utilities", row.TextContent);
        Assert.Contains("1-1 of 1 customers", page.Markup);
    }

    [Fact]
    public async Task UnknownCustomerIsNotFound()
    {
        using var factory = new StationManagerFactory();
        var response = await factory.CreateClient().GetAsync($"api/customers/{Guid.NewGuid()}");
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }

    [Fact]
    public async Task SavingWithoutLicenseIsRefusedWithTheLicenseMessageAndStoresNothing()
    {
        using var factory = new StationManagerFactory();
        var client = factory.CreateClient();

        var response = await client.PostAsJsonAsync("api/customers", new Customer { Name = "Acme" });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal(NoLicenseMessage, await response.Content.ReadAsStringAsync());
        Assert.Empty((await client.GetFromJsonAsync<List<Customer>>("api/customers"))!);
        // A delete of an id that does not exist still gets the licence message, so the licence is
        // checked before the customer is looked up.
        var delete = await client.DeleteAsync($"api/customers/{Guid.NewGuid()}");
        Assert.Equal(NoLicenseMessage, await delete.Content.ReadAsStringAsync());
    }

    [Fact]
    public void StoreKeepsContactOrderNormalizesPhonesAndKeepsCustomersWithStations()
    {
        using var factory = new StationManagerFactory();
        factory.InScope(services =>
        {
            var store = services.GetRequiredService<IStationManagerStore>();
            // SortOrder follows list position, so C's 9 is overwritten with 0. Phones are stored
            // in E.164 form, and a contact without a phone keeps null.
            var saved = store.SaveCustomer(new Customer
            {
                Name = "Acme",
                Contacts =
                [
                    new AlarmContact { Name = "C", Phone = "(555) 555-0103", SortOrder = 9 },
                    new AlarmContact { Name = "A", Phone = "1 555 555 0101" },
                    new AlarmContact { Name = "B" }
                ]
            });
            Assert.Equal(["C", "A", "B"], saved.Contacts.Select(contact => contact.Name));
            Assert.Equal([0, 1, 2], saved.Contacts.Select(contact => contact.SortOrder));
            Assert.Equal(["+15555550103", "+15555550101", null], saved.Contacts.Select(contact => contact.Phone));

            // The order is now B, A, C; dropping B leaves A, C, and the store keeps the order it
            // is given.
            saved.Contacts.Reverse();
            saved.Contacts.RemoveAt(0);
            var updated = store.SaveCustomer(saved);
            Assert.Equal(["A", "C"], store.GetCustomer(saved.Id)!.Contacts.Select(contact => contact.Name));

            var station = store.SaveLiftStation(new LiftStation { CustomerId = updated.Id, Name = "North", IpAddress = "127.0.0.1" });
            // A customer that still has a station is not deleted; the station has to go first.
            Assert.False(store.DeleteCustomer(updated.Id));
            Assert.True(store.DeleteLiftStation(station.Id));
            Assert.True(store.DeleteCustomer(updated.Id));
            Assert.Empty(store.GetCustomers());
        });
    }

    /// <summary>
    /// Ten digits, optionally led by 1 or +1, become +1 followed by the ten digits.
    /// </summary>
    [Theory]
    [InlineData("(555) 555-0100", "+15555550100")]
    [InlineData("555.555.0100", "+15555550100")]
    [InlineData("+1 555 555 0100", "+15555550100")]
    [InlineData("1-555-555-0100", "+15555550100")]
    public void PhoneFormatterAcceptsUsNumbers(string input, string expected)
    {
        Assert.True(PhoneNumberFormatter.TryNormalizeUsPhone(input, out var normalized));
        Assert.Equal(expected, normalized);
    }

    /// <summary>
    /// Seven digits, a leading country code other than 1, ten digits behind a bare + and a trailing
    /// extension are all refused.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("  ")]
    [InlineData("555-0100")]
    [InlineData("2-555-555-0100")]
    [InlineData("+44 20 7946 0958")]
    [InlineData("+5555550100")]
    [InlineData("555-555-0100 x12")]
    public void PhoneFormatterRejectsOtherInput(string? input)
    {
        Assert.False(PhoneNumberFormatter.TryNormalizeUsPhone(input, out _));
    }
}
