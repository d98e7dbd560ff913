/*
 * Reads rule API schemas, their endpoints and models, and endpoint call logs from a MongoDB
 * repository, and wraps each result in a business response. Both list queries use an empty filter,
 * so only sorting and paging limit what comes back. Details join one schema lookup with two
 * lookups keyed by the same schema item id.
 */
using AdvanceRule.Core.Contracts;
using AdvanceRule.Entities.OpenApi;
using AdvanceRule.Shared.Enums;
using AdvanceRule.Shared.Extensions;
using AdvanceRule.Shared.Models;
using MongoDB.Bson;
using MongoDB.Driver;
using Microsoft.Extensions.Logging;
using RuleSchema.Dtos;
using RuleSchema.Queries;

namespace RuleSchema.Core.Services;

public class RuleSchemaQueryService
{
	private readonly IAdvanceRuleMongoRepository _advanceRuleMongoRepository;

	public RuleSchemaQueryService(ILogger<RuleSchemaQueryService> logger, IAdvanceRuleMongoRepository repository)
	{
		_advanceRuleMongoRepository = repository;
	}

	public async Task<BusinessResponse<List<SchemaDetailsDto>>> GetSchemaList(GetSchemaListQuery query)
	{
		FilterDefinition<RuleApiSchema> filter = Builders<RuleApiSchema>.Filter.Empty;
		// When no sort field is given, the list is sorted newest first by CreateDate. The caller's
		// query object is changed in place. An empty string is not treated as missing here, unlike
		// in GetApiCallLogs.
		if (query.OrderBy == null)
		{
			query.OrderBy = "CreateDate";
			query.Order = OrderType.Descending;
		}

		return (await _advanceRuleMongoRepository.FindByPaginationAsync(filter, query.OrderBy, query.Order, query.PageNumber, query.PageSize)).ToBusinessResponse(x => new SchemaDetailsDto { Schema = x });
	}

	public async Task<BusinessResponse<SchemaDetailsDto>> GetSchemaDetails(GetSchemaDetailsQuery query)
	{
		BusinessResponse<SchemaDetailsDto> businessResponse = new BusinessResponse<SchemaDetailsDto>();
		// Returns early with an error and no Data, so the repository is never queried with a null
		// or empty id.
		if (string.IsNullOrEmpty(query.SchemaItemId))
		{
			businessResponse.AddErrorMessage("ITEM_ID_IS_EMPTY", "ItemId is empty");
			return businessResponse;
		}

		RuleApiSchema schema = await _advanceRuleMongoRepository.GetItemAsync<RuleApiSchema>(x => x.ItemId == query.SchemaItemId);
		SchemaDetailsDto data = new SchemaDetailsDto
		{
			Schema = schema
		};
		List<RuleApiSchemaEndpoint> endpoints = await _advanceRuleMongoRepository.GetItemsAsync<RuleApiSchemaEndpoint>(x => x.RuleApiSchemaItemId == query.SchemaItemId);
		List<RuleApiSchemaModel> models = await _advanceRuleMongoRepository.GetItemsAsync<RuleApiSchemaModel>(x => x.RuleApiSchemaItemId == query.SchemaItemId);
		data.Endpoints = endpoints;
		// Drops models with no fields: models with 2, 0 and 5 fields leave two.
		data.SchemaDocuments = models.Where(x => x.Fields.Count > 0).ToList();
		businessResponse.Data = data;
		return businessResponse;
	}

	public async Task<BusinessResponse<List<RuleApiEndpointLog>>> GetApiCallLogs(GetApiCallLogsQuery query)
	{
		// Always sorts descending, and reads no order from the query; only the sort field can
		// change.
		return (await _advanceRuleMongoRepository.FindByPaginationAsync(Builders<RuleApiEndpointLog>.Filter.Empty, string.IsNullOrEmpty(query.OrderBy) ? "CreateDate" : query.OrderBy, OrderType.Descending, query.PageNumber, query.PageSize)).ToBusinessResponse(x => x);
	}
}
