/*
 * Contract for finding the source option that matches a customer's UTM values; the result is null
 * when there is none.
 */
using PublisherBackend.CustomerManagement.Contracts;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.UtmSourcing;

public interface ICustomerSourceRetriever
{
    Task<CustomerSourceOption?> GetForCustomerAndExplicitUtmOptions(string customerId, Guid publisherId,
        UtmOptions? utmOptions, CancellationToken ct = default);
}
