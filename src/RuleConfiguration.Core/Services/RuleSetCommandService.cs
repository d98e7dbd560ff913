/*
 * Validates and stores rule set documents through the repository, reporting validation failures as
 * coded error messages in a BusinessResponse instead of throwing. Create and update both confirm
 * that every referenced schema item id exists as a RuleApiSchema before writing. Create assigns a
 * fresh GUID item id, update keeps stored values wherever the command leaves a field null, and
 * delete removes by item id.
 */
using AdvanceRule.Core.Contracts;
using AdvanceRule.Entities;
using AdvanceRule.Entities.OpenApi;
using AdvanceRule.Entities.Rule.RuleSet;
using AdvanceRule.Shared.Extensions;
using AdvanceRule.Shared.Models;
using MongoDB.Driver;
using RuleConfiguration.Commands.RuleSet;
namespace RuleConfiguration.Core.Services
{
    public class RuleSetCommandService
    {
        private readonly IAdvanceRuleMongoRepository _repository;

        public RuleSetCommandService(IAdvanceRuleMongoRepository repository)
        {
            this._repository = repository;
        }

        /// <summary>
        /// Loads the schemas whose ItemId is in the list, then checks that each requested id
        /// appears among them. Example: ids ["a","b"] with only "a" stored produce
        /// CONTAINS_INVALID_SCHEMA_IDS. A null or empty list passes, because All over no elements
        /// is true.
        /// </summary>
        private async Task<BusinessResponse> ValidateSchemaIds(List<string>? schemaItemIds)
        {
            var response = new BusinessResponse();
            // Null becomes an empty list so the Contains predicate has a collection to test.
            schemaItemIds??= new List<string>();

            var schemas = await _repository.GetItemsAsync<RuleApiSchema>(x => schemaItemIds.Contains(x.ItemId));
            if (!schemaItemIds.All(x => schemas.Any(y => y.ItemId == x)))
            {
                response.AddErrorMessage("CONTAINS_INVALID_SCHEMA_IDS", "Contains invalid schema ids");
            }

            return response;
        }
        public async Task<BusinessResponse> CreateRuleSet(CreateRuleSetCommand command)
        {
            BusinessResponse response = new BusinessResponse();
            // The name is checked before the schema ids, and each check returns early, so a
            // response carries errors from at most one of these checks.
            if (command.Name.IsBlankOrNull())
            {
                response.AddErrorMessage("NAME_REQUIRED", "Name required");
                return response;
            }

            var validationResponse= await ValidateSchemaIds(command.SchemaItemIds);
            if(!validationResponse.Success) {
                response.ExtendErrorMessages(validationResponse);
                return response;
            }

            var ruleSet = new RuleConfigurationSet()
            {
                ItemId = Guid.NewGuid().ToString(),
                Name = command.Name,
                Description = command.Description,
                SchemaItemIds = command.SchemaItemIds,
            };

            await _repository.InsertOneAsync(ruleSet);

            return response;
        }

        public async Task<BusinessResponse> UpdateRuleSet(UpdateRuleSetCommand command)
        {
            BusinessResponse response = new BusinessResponse();
            if (string.IsNullOrEmpty(command.RuleSetItemId))
            {
                response.AddErrorMessage("RULESET_ITEM_ID_IS_REQUIRED", "RuleSet itemId required");
                return response;
            }

            // Only update wraps its repository calls, so a failing lookup or write becomes
            // ERROR_UPDATING_RULESET carrying the exception message instead of propagating.
            try
            {
                var existingRuleSet = await _repository.GetItemAsync<RuleConfigurationSet>(x => x.ItemId == command.RuleSetItemId);
                if (existingRuleSet is null)
                {
                    response.AddErrorMessage("INVALID_UPDATE_ID", "Invalid update id");
                    return response;
                }

                var validationResponse = await ValidateSchemaIds(command.SchemaItemIds);
                if (!validationResponse.Success)
                {
                    response.ExtendErrorMessages(validationResponse);
                    return response;
                }

                // All three fields are always set, and a null command value writes the stored
                // value back. An empty string is not null, so it overwrites the stored name or
                // description.
                var updateDef = Builders<RuleConfigurationSet>.Update
                        .Set(x => x.Name, command.Name ?? existingRuleSet.Name)
                        .Set(x => x.Description, command.Description ?? existingRuleSet.Description)
                        .Set(x => x.SchemaItemIds, command.SchemaItemIds ?? existingRuleSet.SchemaItemIds)
                        ;
                await _repository.UpdateOneAsync(Builders<RuleConfigurationSet>.Filter.Eq(x => x.ItemId, command.RuleSetItemId), updateDef);
            }
            catch (Exception ex)
            {
                response.AddErrorMessage("ERROR_UPDATING_RULESET", ex.Message);
                return response;
            }

            return response;
        }

        public async Task<BusinessResponse> DeleteRuleSet(DeleteRuleSetCommand command)
        {
            BusinessResponse response = new BusinessResponse();
            if (string.IsNullOrEmpty(command.RuleSetItemId))
            {
                response.AddErrorMessage("RULESET_ITEM_ID_IS_REQUIRED", "RuleSet itemId required");
                return response;
            }

            // The result of the delete is not inspected, so an id with no matching rule set still
            // returns a successful response.
            await _repository.DeleteOneAsync<RuleConfigurationSet>(x => x.ItemId == command.RuleSetItemId);
            return response;
        }
    }
}
