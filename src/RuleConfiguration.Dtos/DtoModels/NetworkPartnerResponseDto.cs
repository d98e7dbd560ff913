/*
 * Network partner response. MapToNetworkPartnerDto fills only CreateDate, Name and
 * NetworkPartnerNr, leaving the rest at their defaults in that mapping.
 */
namespace RuleConfiguration.Dtos.DtoModels;

public class NetworkPartnerResponseDto
{
    public DateTime CreateDate { get; set; }
    public string Name { get; set; }
    public string NetworkPartnerNr { get; set; }
    public string NetworkPartnerType { get; set; }
    public string Country { get; set; }
    public string Description { get; set; }
    public string Url { get; set; }
    public int NumberOfCustomers { get; set; }
    public int Rank { get; set; }
}
