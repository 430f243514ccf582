/*
 * Carries a customer's UTM promo and source values, either of which may be null.
 */
namespace PublisherBackend.CustomerManagement.Contracts;

public sealed record UtmOptions
{
    public string? Promo { get; init; }
    public string? Source { get; init; }
}
