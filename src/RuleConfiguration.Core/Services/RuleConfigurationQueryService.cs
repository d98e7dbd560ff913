/*
 * Builds MongoDB filters from query objects, runs paginated or plain reads through the injected
 * repository, and wraps the results in BusinessResponse objects. Attribute queries choose a
 * collection: without a network partner number they read RuleConfiguration documents, and with one
 * they read OrganizationRuleConfiguration documents, reusing the shared attribute filter plus a
 * partner match. Each paginated method writes a default ordering of CreateDate descending into the
 * query object when OrderBy is null, before calling the repository. Keyword search escapes each
 * keyword and ANDs case-insensitive regex matches, so a document must match every keyword.
 */
using AdvanceRule.Core.Contracts;
using AdvanceRule.Entities;
using AdvanceRule.Entities.Rule;
using AdvanceRule.Entities.Rule.RuleSet;
using AdvanceRule.Shared.Enums;
using AdvanceRule.Shared.Enums.ObritecAttribute;
using AdvanceRule.Shared.Extensions;
using AdvanceRule.Shared.Models;
using MongoDB.Bson;
using MongoDB.Driver;
using RuleConfiguration.Dtos.DtoMappers;
using RuleConfiguration.Dtos.DtoModels;
using RuleConfiguration.Queries;
using RuleConfiguration.Queries.RuleSet;
namespace RuleConfiguration.Core.Services
{
    public class RuleConfigurationQueryService
    {
        private readonly IAdvanceRuleMongoRepository _repository;

        public RuleConfigurationQueryService(IAdvanceRuleMongoRepository repository)
        {
            this._repository = repository;
        }

        /// <summary>
        /// Generic over RuleConfigurationBase so both attribute collections share one filter. Each
        /// criterion that is set is ANDed in and each null one is skipped, so a query with nothing
        /// set yields builder.Empty and matches every document.
        /// </summary>
        private static FilterDefinition<T> PrepareAttributeFilter<T>(GetAttributesQuery query) where T : RuleConfigurationBase
        {
            var builder = Builders<T>.Filter;
            var filter = builder.Empty;

            if (!string.IsNullOrWhiteSpace(query.SearchValue))
            {
                // Empty keywords are dropped here, so a search text that yields no keywords leaves
                // Aggregate at builder.Empty and adds no constraint.
                var searchKeyword = (from k in query.SearchValue.ToSearchKeywords() where !string.IsNullOrEmpty(k) select k).ToList();
                // Regex.Escape makes each keyword literal, so "a.b" matches only a dot and not any
                // character. The unanchored pattern with option "i" is a case-insensitive
                // substring match, and with keywords k1 and k2 the filter requires both.
                filter &= searchKeyword.Aggregate(builder.Empty, (acc, keyword) => acc & builder.Regex(x => x.SearchKeywords, new BsonRegularExpression(System.Text.RegularExpressions.Regex.Escape(keyword), "i")));
            }

            if (query.AttributeType.HasValue)
            {
                filter &= builder.Eq(x => x.AttributeType, query.AttributeType);
            }

            if (query.AttributeItemId is not null)
            {
                filter &= builder.Eq(x => x.ItemId, query.AttributeItemId);
            }

            if (query.AttributeId is not null)
            {
                filter &= builder.Eq(x => x.AttributeId, query.AttributeId);
            }
            if (query.AttributeCategoryIds is not null)
            {
                // Only null is treated as absent, so a non-null empty list produces an $in over
                // nothing and matches no documents.
                filter &= builder.In(x => x.AttributeCategoryId, query.AttributeCategoryIds);
            }
            if (query.ObritecContractTypes is not null)
            {
                // AnyIn matches documents whose ObritecContractTypes array shares at least one
                // value with the query list.
                filter &= builder.AnyIn(x => x.ObritecContractTypes, query.ObritecContractTypes);
            }

            return filter;
        }

        /// <summary>
        /// Adds an exact NetworkPartnerNr match on top of the shared attribute criteria for the
        /// organization-level collection.
        /// </summary>
        private static FilterDefinition<OrganizationRuleConfiguration> PrepareNwpAttributeFilter(GetAttributesQuery query)
        {
            var filter= PrepareAttributeFilter<OrganizationRuleConfiguration>(query);
            var builder = Builders<OrganizationRuleConfiguration>.Filter;
                if (query.NetworkPartnerNr != null)
                filter &= builder.Eq(x => x.NetworkPartnerNr, query.NetworkPartnerNr);

        
            return filter;
        }
        public async Task<BusinessResponse<List<AttributeResponseDto>>> GetAttributes(GetAttributesQuery query)
        {
            // The default is written into the caller's query object, so it stays set on that
            // object after the call.
            if (query.OrderBy == null)
            {
                query.OrderBy = "CreateDate";
                query.Order = OrderType.Descending;
            }
            // A null partner number routes to the RuleConfiguration collection. Any other value
            // reads OrganizationRuleConfiguration, and both map to the same AttributeResponseDto.
            if (query.NetworkPartnerNr == null) {
                var result= await _repository.FindByPaginationAsync<AdvanceRule.Entities.Rule.RuleConfiguration>(PrepareAttributeFilter<AdvanceRule.Entities.Rule.RuleConfiguration>(query), query.OrderBy, query.Order, query.PageNumber, query.PageSize);
                return result.ToBusinessResponse<AdvanceRule.Entities.Rule.RuleConfiguration, AttributeResponseDto>(attr => attr.AsAttributeResponseDto());
            }
            var nwpResult = await _repository.FindByPaginationAsync<OrganizationRuleConfiguration>(PrepareNwpAttributeFilter(query), query.OrderBy, query.Order, query.PageNumber, query.PageSize);
            return nwpResult.ToBusinessResponse<OrganizationRuleConfiguration, AttributeResponseDto>(attr => attr.AsAttributeResponseDto());
        }

        public async Task<BusinessResponse<List<NetworkPartnerResponseDto>>> GetOrganizations(GetOrganizationQuery query)
        {
            var builder = Builders<NetworkPartner>.Filter;
            var filter = builder.Empty;

            if (!string.IsNullOrWhiteSpace(query.SearchValue))
            {
                var searchKeyword = query.SearchValue.ToSearchKeywords().ToList();
                var searchFilter = searchKeyword.Aggregate(
                    builder.Empty,
                    (acc, keyword) => acc & builder.Regex(x => x.Name, new BsonRegularExpression(System.Text.RegularExpressions.Regex.Escape(keyword), "i"))
                );
                filter &= searchFilter;
            }
            if (query.OrderBy == null)
            {
                query.OrderBy = "CreateDate";
                query.Order = OrderType.Descending;
            }
            // Unlike the attribute filters, an empty id list is treated here as no restriction
            // rather than matching nothing.
            if (query.NetworkPartnerIds != null && query.NetworkPartnerIds.Count > 0)
            {
                filter &= builder.Where(x => query.NetworkPartnerIds.Contains(x.NetworkPartnerNr));
            }

            
                var result = await _repository.FindByPaginationAsync<NetworkPartner>(filter, query.OrderBy, query.Order, query.PageNumber, query.PageSize);
                // Only the current page is mapped, while TotalCount comes from the pagination
                // result and counts all matches.
                var data = result.Results.Select(x => AttributeDtoMapper.MapToNetworkPartnerDto(x)).ToList();
                var totalCount = result.TotalCount;

                return new BusinessResponse<List<NetworkPartnerResponseDto>>
                {
                    Data = data,
                    TotalCount = totalCount,
                };
            
            
        }

        public async Task<BusinessResponse<NetworkPartnerResponseDto>> GetOrganizationInfo(GetOrganizationInfoQuery query)
        {
            var result= await _repository.GetItemAsync<NetworkPartner>(partner => partner.NetworkPartnerNr == query.NetworkPartnerId);
            return new BusinessResponse<NetworkPartnerResponseDto>
            {
                Data= AttributeDtoMapper.MapToNetworkPartnerDto(result)
            };
        }

        public async Task<BusinessResponse<List<RuleChangelog>>> GetRuleChangeLogs(GetRuleChangeLogQuery query)
        {
            if (query.OrderBy == null)
            {
                query.OrderBy = "CreateDate";
                query.Order = OrderType.Descending;
            }
            var builder = Builders<RuleChangelog>.Filter;
            var filter = builder.Empty;
            // A non-null empty list matches no change logs, because only null skips the
            // restriction.
            if (query.RuleItemIds != null) {
                filter &= builder.In(x => x.RuleItemId, query.RuleItemIds);
            }
            var result = await _repository.FindByPaginationAsync<RuleChangelog>(filter, query.OrderBy, query.Order, query.PageNumber, query.PageSize);
            // The identity mapping returns the stored change log entities unchanged as the
            // response data.
            return result.ToBusinessResponse<RuleChangelog,RuleChangelog>(x=>x);
        }

        public async Task<BusinessResponse<List<RuleChangeWithTimeDto>>> GetRuleChangeHistoryWithTime(GetRuleChangeLogHistoryQuery query)
        {
            var response=new BusinessResponse<List<RuleChangeWithTimeDto>>();

            var builder = Builders<RuleChangelog>.Filter;
            // The rule item id is always required to match, and the organization match is added
            // only for non-blank ids. All matches are fetched with no paging or ordering before
            // mapping.
            var filter = builder.Eq(x => x.RuleItemId, query.RuleItemId);
            if (!string.IsNullOrWhiteSpace(query.OrganizationId)) {
                filter &= builder.Eq(x => x.NetworkPartnerNr, query.OrganizationId);
            }

            var result =await _repository.GetItemsAsync<RuleChangelog>(filter);
            response.Data=result.MapToRuleChangeWithTimeDto();

            return response;
        }

        public async Task<BusinessResponse<List<RuleConfigurationSet>>> GetRuleSetList(GetRuleSetListQuery query)
        {
            if (query.OrderBy == null)
            {
                query.OrderBy = "CreateDate";
                query.Order = OrderType.Descending;
            }
            var builder = Builders<RuleConfigurationSet>.Filter;
            // No criteria are applied; the query supplies only paging and ordering, so every rule
            // set is a candidate.
            var filter = builder.Empty;
            var result = await _repository.FindByPaginationAsync<RuleConfigurationSet>(filter, query.OrderBy, query.Order, query.PageNumber, query.PageSize);
            
            return result.ToBusinessResponse(x=>x);
        }
    }
}
