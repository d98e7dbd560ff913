/*
 * Reads business settings from application configuration: the database name under DatabaseName,
 * null when absent, and a document URL check that accepts only absolute URLs whose host appears,
 * ignoring case, in AllowedDocumentHosts; a missing list rejects every URL.
 */
using AdvanceRule.Core.Contracts;
using Microsoft.Extensions.Configuration;

namespace AdvanceRule.Core.Services
{
    public class BusinessConfiguration(IConfiguration configuration) : IBusinessConfiguration
    {
        public string? DbName
        {
            get
            {
                return configuration["DatabaseName"];
            }
        }

        public bool IsAllowedDocumentUrl(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
                   (configuration.GetSection("AllowedDocumentHosts").Get<string[]>() ?? []).Contains(uri.Host, StringComparer.OrdinalIgnoreCase);
        }
    }
}
