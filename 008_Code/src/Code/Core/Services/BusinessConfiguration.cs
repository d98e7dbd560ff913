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
    }
}
