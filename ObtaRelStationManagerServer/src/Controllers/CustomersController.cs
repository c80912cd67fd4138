/*
 * Exposes customer records over HTTP. Reads go straight to the store. Saves and deletes first ask
 * the license service whether interactive edits are allowed, passing the current count of enabled
 * lift stations. Saving also rewrites each contact's phone into normalized form before the store
 * sees it.
 */
using ObtaRel.StationManager.Server.Services;
using ObtaRel.StationManager.Shared.Models;
using Microsoft.AspNetCore.Mvc;

namespace ObtaRel.StationManager.Server.Controllers;

[ApiController]
[Route("api/[controller]")]
public class CustomersController(IStationManagerStore store, StationManagerLicenseService licenseService) : ControllerBase
{
    [HttpGet]
    public IReadOnlyList<Customer> Get()
    {
        return store.GetCustomers();
    }

    [HttpGet("{id:guid}")]
    public ActionResult<Customer> Get(Guid id)
    {
        Customer? customer = store.GetCustomer(id);
        return customer is null ? NotFound() : customer;
    }

    [HttpPost]
    public ActionResult<Customer> Save(Customer customer)
    {
        // A non-blank message means access is refused, and it is returned as a 400 before anything
        // is changed.
        string? validationError = licenseService.ValidateInteractiveAccess(store.GetLiftStations().Count(station => station.IsEnabled));
        if (!string.IsNullOrWhiteSpace(validationError))
        {
            return BadRequest(validationError);
        }

        // Blank phones become null. The first phone that cannot be parsed rejects the whole
        // request: earlier contacts may already be normalized in memory, but SaveCustomer is never
        // reached.
        foreach (AlarmContact contact in customer.Contacts)
        {
            if (string.IsNullOrWhiteSpace(contact.Phone))
            {
                contact.Phone = null;
            }
            else if (PhoneNumberFormatter.TryNormalizeUsPhone(contact.Phone, out string normalized))
            {
                contact.Phone = normalized;
            }
            else
            {
                string identity = string.IsNullOrWhiteSpace(contact.Name) ? "Contact" : contact.Name;
                return BadRequest($"{identity} phone: Enter a 10-digit US number or +1 followed by 10 digits.");
            }
        }

        Customer saved = store.SaveCustomer(customer);
        return Ok(saved);
    }

    [HttpDelete("{id:guid}")]
    public IActionResult Delete(Guid id)
    {
        string? validationError = licenseService.ValidateInteractiveAccess(store.GetLiftStations().Count(station => station.IsEnabled));
        if (!string.IsNullOrWhiteSpace(validationError))
        {
            return BadRequest(validationError);
        }

        // A false result from the store is reported as 409 Conflict rather than 404.
        return store.DeleteCustomer(id) ? NoContent() : Conflict("Customer cannot be deleted while lift stations are assigned.");
    }
}
