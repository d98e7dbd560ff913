/*
 * Maintains the global attribute rule configurations (RuleConfig documents) and their
 * per-network-partner copies (OrganizationRuleConfiguration documents, linked by
 * ObritecAttributeItemId) through a MongoDB repository. Each public command builds driver filters
 * and update definitions, bulk-writes them, and then rebuilds the SearchKeywords of the touched
 * documents through GenerateAttributeSearchField, which reads back what was just written. Global
 * changes fan out to the partner copies: SaveVariable creates or renames a copy for every network
 * partner, UpdateAttributesConfiguration pushes contract types and editability, and
 * UpdateAttributeFormula ends by calling PropagateGlobalAttributeChangeToNwp. The formula and
 * clone commands read the affected documents before and after writing, and pass both lists to the
 * changelog service.
 */
using AdvanceRule.Core.Contracts;
using AdvanceRule.Entities;
using AdvanceRule.Entities.Rule;
using AdvanceRule.Shared.Enums;
using AdvanceRule.Shared.Enums.ObritecAttribute;
using AdvanceRule.Shared.Extensions;
using AdvanceRule.Shared.Models;
using Microsoft.Extensions.Logging;
using MongoDB.Driver;
using RuleConfiguration.Commands;
using RuleConfiguration.Commands.Models;
using RuleConfiguration.Shared;
using RuleConfig = AdvanceRule.Entities.Rule.RuleConfiguration;

namespace RuleConfiguration.Core.Services
{
    /// <summary>
    /// Holds no state of its own beyond the three injected collaborators, so every call works only
    /// on what it reads from the repository during that call.
    /// </summary>
    public class RuleConfigurationCommandService
    {
        /// <summary>
        /// A single repository serves the RuleConfig, OrganizationRuleConfiguration and
        /// NetworkPartner collections, selected by the generic type of each call.
        /// </summary>
        private readonly IAdvanceRuleMongoRepository advanceRuleMongoRepository;
        private readonly ILogger<RuleConfigurationCommandService> logger;
        /// <summary>
        /// Receives old and new document lists after formula, propagation and clone writes so it
        /// can record what changed.
        /// </summary>
        private readonly RuleConfigurationChangelogService ruleConfigurationChangelogService;

        public RuleConfigurationCommandService(IAdvanceRuleMongoRepository repository,
            ILogger<RuleConfigurationCommandService> logger,
            RuleConfigurationChangelogService changelogService)
        {
            this.advanceRuleMongoRepository = repository;
            this.logger = logger;
            this.ruleConfigurationChangelogService = changelogService;
        }

        #region SaveVariable Command Service
        /// <summary>
        /// Creates or updates a global attribute keyed by VariableItemId. An existing attribute
        /// gets only its id, description, contract types and update date rewritten, both on the
        /// global document and on every partner copy. A new attribute is inserted once globally and
        /// once per network partner. Calculations and AttributeType are set only on insert.
        /// </summary>
        public async Task<BusinessResponse> SaveVariable(SaveVariableCommand command)
        {
            BusinessResponse response = new ();

            // The id and description are normalised before either branch runs, so an insert and an
            // update store the same form of the input.
            command.VariableId = RuleMethodExtensions.FormatVariableId(command.VariableId);
            command.VariableDescription = HelperMethods.TrimIfNotNull(command.VariableDescription);

            // Built up front but inserted only in the new-attribute branch. Its ItemId equals
            // command.VariableItemId in both branches, which is why the search-field call at the
            // end can use it either way. A null AttributeType falls back to
            // RuleConfigurationTypeEnum.Attribute.
            RuleConfig attribute = new()
            {
                ItemId = command.VariableItemId,
                CreateDate = DateTime.UtcNow,
                LastUpdateDate = DateTime.UtcNow,
                AttributeType = command.AttributeType ?? RuleConfigurationTypeEnum.Attribute,
                AttributeId = command.VariableId,
                AttributeDescription = command.VariableDescription,
                ObritecContractTypes = command.ObritecContractTypes,
                ValueCalculations = [],
                StatusCalculations = [],
            };

            // update attribute if already exists
            RuleConfig? existingAttr = await advanceRuleMongoRepository.GetItemAsync<RuleConfig>(x => x.ItemId == command.VariableItemId);

            // Lookup is by ItemId only, so a second save with the same item id updates the stored
            // attribute instead of adding a duplicate.
            if (existingAttr != null)
            {
                // One timestamp is shared by the global update and the partner-copy update, so
                // both sides carry the same LastUpdateDate.
                DateTime updateDate = DateTime.UtcNow;

                // CreateDate, AttributeType and the calculation lists are deliberately left out of
                // the update, so saving an existing variable never resets its formulas.
                UpdateDefinition<RuleConfig> globalUpdate = Builders<RuleConfig>.Update.Set(x => x.LastUpdateDate, updateDate)
                            .Set(x => x.AttributeId, command.VariableId)
                            .Set(x => x.AttributeDescription, command.VariableDescription)
                            .Set(x => x.ObritecContractTypes, command.ObritecContractTypes);

                // The filter is by ItemId. UpdateOne changes at most one global document.
                await advanceRuleMongoRepository.UpdateOneAsync(Builders<RuleConfig>.Filter.Eq(x => x.ItemId, command.VariableItemId), globalUpdate);

                // The same four fields are mirrored onto the partner copies, so partner documents
                // keep the global id and description in step with the global attribute.
                UpdateDefinition<OrganizationRuleConfiguration> updateModelDef = Builders<OrganizationRuleConfiguration>.Update
                            .Set(x => x.LastUpdateDate, updateDate)
                            .Set(x => x.AttributeId, command.VariableId)
                            .Set(x => x.AttributeDescription, command.VariableDescription)
                            .Set(x => x.ObritecContractTypes, command.ObritecContractTypes);

                // Every partner copy whose ObritecAttributeItemId points at this attribute is
                // updated in one call. Partner-level overrides such as IsEditable are not touched.
                await advanceRuleMongoRepository.UpdateManyAsync(
                        Builders<OrganizationRuleConfiguration>.Filter.Eq(x => x.ObritecAttributeItemId, command.VariableItemId),
                        updateModelDef);
            }
            else
            {
                // The global document must exist before the copies are derived from it, because
                // ToObritecNwpAttribute is called on this same object for each partner.
                await advanceRuleMongoRepository.InsertOneAsync(attribute);

                // create attribute for each nwp and insert to database
                List<InsertOneModel<OrganizationRuleConfiguration>> models =
                [
                    .. (await advanceRuleMongoRepository.GetItemsAsync<NetworkPartner>(x => true)).Select(nwp =>
                        new InsertOneModel<OrganizationRuleConfiguration>(attribute.ToObritecNwpAttribute(nwp))),
                ];

                // One insert model per network partner returned by the unfiltered query. For
                // example, three partners produce three partner copies of the new attribute.
                await advanceRuleMongoRepository.BulkWriteAsync(models);
            }

            // Rebuilds search keywords for the global document and all of its partner copies. The
            // returned BusinessResponse is not inspected, so SaveVariable returns an empty
            // response either way.
            await GenerateAttributeSearchField(new() { AttrItemIds = [attribute.ItemId] });

            return response;
        }

        #endregion

        #region DeleteRule Command Service

        /// <summary>
        /// Deletes the global rule by ItemId and then every partner copy referencing it. The
        /// response is empty whether or not anything matched.
        /// </summary>
        public async Task<BusinessResponse> DeleteRule(DeleteRuleCommand command)
        {
            BusinessResponse response = new ();

            FilterDefinition<RuleConfig> filterDef = Builders<RuleConfig>.Filter.Eq(item => item.ItemId, command.RuleItemId);

            // Delete document given it's id from mongodb
            await advanceRuleMongoRepository.GetCollection<RuleConfig>()
                .DeleteOneAsync(filterDef);

            // delete nwp rules related to global rule.
            FilterDefinition<OrganizationRuleConfiguration> nwpRuleDeleteFilterDef = Builders<OrganizationRuleConfiguration>
                .Filter.Eq(item => item.ObritecAttributeItemId, command.RuleItemId);

            // Runs after the global delete, so partner copies are removed even when no global
            // document matched the id.
            await advanceRuleMongoRepository.GetCollection<OrganizationRuleConfiguration>()
                .DeleteManyAsync(nwpRuleDeleteFilterDef);
            return response;
        }
        #endregion

        #region Update Attribute Configuration
        /// <summary>
        /// Applies global contract-type and editable settings. First, each configuration updates
        /// its global document. Then each configuration yields two partner-copy updates, each gated
        /// by the matching use-global flag, so partners with local overrides keep their own values.
        /// For example, 3 configurations give 3 global models and 6 partner models.
        /// </summary>
        private async Task HandleGlobalAttrConfigChanges(UpdateAttributesConfigurationCommand command)
        {
            // One UpdateOne per configuration, matched on the global attribute ItemId.
            List<UpdateOneModel<RuleConfig>> attrConfigUpdateModels =
            [
                .. command.Configurations.Select(config => new UpdateOneModel<RuleConfig>(
                                Builders<RuleConfig>.Filter.Eq(x => x.ItemId, config.AttributeItemId),
                                Builders<RuleConfig>.Update.Set(x => x.ObritecContractTypes, config.ObritecContractTypes)
                                    .Set(x => x.IsEditable, config.IsEditable))),
            ];

            await advanceRuleMongoRepository.BulkWriteAsync(attrConfigUpdateModels);

            // SelectMany flattens the two models built per configuration into a single bulk write.
            List<UpdateManyModel<OrganizationRuleConfiguration>> nwpAttrConfigUpdateModels =
            [
                .. command.Configurations.SelectMany(config => new UpdateManyModel<OrganizationRuleConfiguration>[]
                {
                    // THIS IS FOR NWPs WITH "USE GLOBAL CONFIG" IS ON
                    new UpdateManyModel<OrganizationRuleConfiguration>(
                            Builders<OrganizationRuleConfiguration>.Filter.And(
                                Builders<OrganizationRuleConfiguration>.Filter.Eq(
                                    x => x.ObritecAttributeItemId,
                                    config.AttributeItemId),
                                Builders<OrganizationRuleConfiguration>.Filter.Eq(
                                    x => x.UseGlobalContractTypeConfigurations,
                                    true)),
                            Builders<OrganizationRuleConfiguration>.Update.Set(
                                    x => x.ObritecContractTypes,
                                    config.ObritecContractTypes)),

                    // THIS IS FOR NWPs WITH "USE GLOBAL Editable" IS ON
                    new UpdateManyModel<OrganizationRuleConfiguration>(
                            Builders<OrganizationRuleConfiguration>.Filter.And(
                                    Builders<OrganizationRuleConfiguration>.Filter.Eq(
                                        x => x.ObritecAttributeItemId,
                                        config.AttributeItemId),
                                    Builders<OrganizationRuleConfiguration>.Filter.Eq(
                                        x => x.UseGlobalAttributeEditableConfigurations,
                                        true)),
                            Builders<OrganizationRuleConfiguration>.Update.Set(
                                        x => x.IsEditable,
                                        config.IsEditable)),
                }),
            ];

            // Both model kinds go out in one bulk call after the global documents have been
            // written.
            await advanceRuleMongoRepository.BulkWriteAsync(nwpAttrConfigUpdateModels);
        }

        /// <summary>
        /// Handles one partner's settings. Contract types, including trimming of formula contract
        /// types, are processed before the editable flag. Both read command.NetworkPartnerNr, which
        /// is non-empty on this path.
        /// </summary>
        private async Task HandleNwpAttrConfigChanges(UpdateAttributesConfigurationCommand command)
        {
            await HandleNwpUseGlobalAttrConfigChanges(command);
            await HandleNwpUseGlobalEditableConfigChanges(command);
        }

        /// <summary>
        /// When the partner switches to global editability, IsEditable is copied from every global
        /// attribute and the command's configurations are ignored. Otherwise the use-global flag is
        /// cleared on all of the partner's copies, and only the listed attributes get the submitted
        /// IsEditable.
        /// </summary>
        private async Task HandleNwpUseGlobalEditableConfigChanges(UpdateAttributesConfigurationCommand command)
        {
            List<UpdateOneModel<OrganizationRuleConfiguration>> updateModels;

            // COPY GLOBAL ATTRIBUTE CONFIGURATION
            if (command.UseGlobalEditableConfigurations)
            {
                // Reads every global attribute, not only the ones in the command, so the whole
                // partner is resynchronised with the global state.
                updateModels =
                [
                    .. (await advanceRuleMongoRepository.GetItemsAsync<RuleConfig>(x => true))
                        .Select(attr =>
                        {
                            FilterDefinitionBuilder<OrganizationRuleConfiguration> fb = Builders<OrganizationRuleConfiguration>.Filter;
                            // Combine() with no arguments gives an empty update that the following
                            // Set calls extend.
                            UpdateDefinition<OrganizationRuleConfiguration> updateDef = Builders<OrganizationRuleConfiguration>.Update.Combine();

                            // This branch is only reached when the flag is true, so every model
                            // here sets both IsEditable and the use-global flag.
                            if (command.UseGlobalEditableConfigurations)
                            {
                                updateDef = updateDef.Set(x => x.IsEditable, attr.IsEditable)
                                    .Set(x => x.UseGlobalAttributeEditableConfigurations, true);
                            }

                            // Matches the single partner copy of this global attribute for this
                            // partner. If the partner has no copy of it, the model changes
                            // nothing.
                            return new UpdateOneModel<OrganizationRuleConfiguration>(
                                fb.And(
                                    fb.Eq(x => x.ObritecAttributeItemId, attr.ItemId),
                                    fb.Eq(x => x.NetworkPartnerNr, command.NetworkPartnerNr)),
                                updateDef);
                        }),
                ];
            }

            // USE LOCAL ATTRIBUTE CONFIGURATION
            else
            {
                // first make use global config option false
                await advanceRuleMongoRepository.UpdateManyAsync(
                    Builders<OrganizationRuleConfiguration>.Filter.Eq(x => x.NetworkPartnerNr, command.NetworkPartnerNr),
                    Builders<OrganizationRuleConfiguration>.Update.Set(x => x.UseGlobalAttributeEditableConfigurations, false));

                var nwpConfigItems = command.Configurations;

                // Only attributes present in command.Configurations get a new IsEditable.
                updateModels =
                [
                    .. nwpConfigItems.Select(config =>
                    {
                        FilterDefinitionBuilder<OrganizationRuleConfiguration> fb = Builders<OrganizationRuleConfiguration>.Filter;

                        return new UpdateOneModel<OrganizationRuleConfiguration>(
                        fb.And(
                            fb.Eq(x => x.ObritecAttributeItemId, config.AttributeItemId),
                            fb.Eq(x => x.NetworkPartnerNr, command.NetworkPartnerNr)),
                        Builders<OrganizationRuleConfiguration>.Update.Set(x => x.IsEditable, config.IsEditable));
                    }),
                ];
            }

            await advanceRuleMongoRepository.BulkWriteAsync(updateModels);
        }

        /// <summary>
        /// Same two branches as the editable handler, applied to ObritecContractTypes and
        /// UseGlobalContractTypeConfigurations. It then makes a second pass over all of the
        /// partner's copies to bring formula contract types in line with the attribute's current
        /// contract types.
        /// </summary>
        private async Task HandleNwpUseGlobalAttrConfigChanges(UpdateAttributesConfigurationCommand command)
        {
            List<UpdateOneModel<OrganizationRuleConfiguration>> updateModels;

            // COPY GLOBAL ATTRIBUTE CONFIGURATION
            if (command.UseGlobalContractTypeConfigurations)
            {
                // The global path overwrites the contract types of the partner copy of every
                // global attribute. It ignores the configurations in the command.
                updateModels =
                [
                    .. (await advanceRuleMongoRepository.GetItemsAsync<RuleConfig>(x => true))
                        .Select(attr =>
                        {
                            FilterDefinitionBuilder<OrganizationRuleConfiguration> fb = Builders<OrganizationRuleConfiguration>.Filter;

                            UpdateDefinition<OrganizationRuleConfiguration> updateDef = Builders<OrganizationRuleConfiguration>.Update.Combine();

                            // Always true inside this branch, so each model sets both the contract
                            // types and the use-global flag.
                            if (command.UseGlobalContractTypeConfigurations)
                            {
                                updateDef = updateDef.Set(x => x.ObritecContractTypes, attr.ObritecContractTypes)
                                    .Set(x => x.UseGlobalContractTypeConfigurations, true);
                            }

                            return new UpdateOneModel<OrganizationRuleConfiguration>(
                                fb.And(
                                    fb.Eq(x => x.ObritecAttributeItemId, attr.ItemId),
                                    fb.Eq(x => x.NetworkPartnerNr, command.NetworkPartnerNr)),
                                updateDef);
                        }),
                ];
            }

            // USE LOCAL ATTRIBUTE CONFIGURATION
            else
            {
                // first make use global config option false
                await advanceRuleMongoRepository.UpdateManyAsync(
                    Builders<OrganizationRuleConfiguration>.Filter.Eq(x => x.NetworkPartnerNr, command.NetworkPartnerNr),
                    Builders<OrganizationRuleConfiguration>.Update.Set(x => x.UseGlobalContractTypeConfigurations, false));

                var nwpConfigItems = command.Configurations;

                // Local path: only the listed attributes receive the submitted contract types.
                updateModels =
                [
                    .. nwpConfigItems.Select(config =>
                    {
                        FilterDefinitionBuilder<OrganizationRuleConfiguration> fb = Builders<OrganizationRuleConfiguration>.Filter;

                        return new UpdateOneModel<OrganizationRuleConfiguration>(
                        fb.And(
                            fb.Eq(x => x.ObritecAttributeItemId, config.AttributeItemId),
                            fb.Eq(x => x.NetworkPartnerNr, command.NetworkPartnerNr)),
                        Builders<OrganizationRuleConfiguration>.Update.Set(x => x.ObritecContractTypes, config.ObritecContractTypes));
                    }),
                ];
            }

            // This write has to finish before the re-read below, because the trimming step uses
            // the contract types just stored.
            await advanceRuleMongoRepository.BulkWriteAsync(updateModels);

            // Retrieve all organization attributes for the specified network partner number.
            var networkPartnerAttributes = await advanceRuleMongoRepository.GetItemsAsync<OrganizationRuleConfiguration>(
            x => x.NetworkPartnerNr == command.NetworkPartnerNr);

            // Prepare an update model for each attribute in the collection
            List<UpdateOneModel<OrganizationRuleConfiguration>> nwpAttributeUpdateModels =
            [
                .. networkPartnerAttributes.Select(nwpAttr =>
                {
                    // Combine value and status calculations into a single list.
                    List<RuleFormula> newCalculations =
                    [
                        .. nwpAttr.ValueCalculations,
                        .. nwpAttr.StatusCalculations,
                    ];

                    // RuleFormula is a class (its members are assigned through a nullable
                    // reference elsewhere in this service), so the ForEach mutates the stored
                    // objects in place.
                    newCalculations.ForEach(formula =>
                    {
                        // NetworkPartnerNr is always set on this path, so the condition reduces
                        // to: when the partner uses local contract types, global formulas are
                        // skipped and only local formulas are adjusted. When the partner follows
                        // global contract types, every formula is adjusted.
                        if (!string.IsNullOrEmpty(command.NetworkPartnerNr) && formula.IsGlobal && !command.UseGlobalContractTypeConfigurations)
                        {
                            return;
                        }

                        // A null formula contract-type list becomes an empty list, so
                        // RetainElements always receives a list.
                        formula.ObritecContractTypes ??= [];

                        // Called with the partner attribute's freshly stored contract types. Its
                        // return value is not used, so its effect is on the formula's own list.
                        formula.ObritecContractTypes.RetainElements(nwpAttr.ObritecContractTypes);
                    });

                    // Both calculation lists are written back whole, including formulas the loop
                    // skipped, which are unchanged.
                    UpdateDefinition<OrganizationRuleConfiguration> attributeValidationUpdate = Builders<OrganizationRuleConfiguration>.Update
                        .Set(x => x.ValueCalculations, nwpAttr.ValueCalculations)
                        .Set(x => x.StatusCalculations, nwpAttr.StatusCalculations);

                    // Matched by the partner copy's own ItemId, so each model updates exactly that
                    // document.
                    return new UpdateOneModel<OrganizationRuleConfiguration>(
                        Builders<OrganizationRuleConfiguration>.Filter.Eq(
                            x => x.ItemId,
                            nwpAttr.ItemId),
                        attributeValidationUpdate);
                }),
            ];

            await advanceRuleMongoRepository.BulkWriteAsync(nwpAttributeUpdateModels);
        }

        /// <summary>
        /// A null or empty NetworkPartnerNr means the change targets the global configuration. Any
        /// other value targets that partner's copies.
        /// </summary>
        public async Task<BusinessResponse> UpdateAttributesConfiguration(UpdateAttributesConfigurationCommand command)
        {
            BusinessResponse response = new ();

            // handle global attribute configuration change
            if (string.IsNullOrEmpty(command.NetworkPartnerNr))
            {
                await HandleGlobalAttrConfigChanges(command);
            }
            else // handle network partner attribute configuration change
            {
                await HandleNwpAttrConfigChanges(command);
            }

            // AttrItemIds refreshes the global documents and every partner copy of these
            // attributes, so partners other than the one changed are re-indexed as well.
            await GenerateAttributeSearchField(new() { AttrItemIds = [.. command.Configurations.Select(x => x.AttributeItemId)] });

            return response;
        }
        #endregion

        #region Update Attribute Formula

        /// <summary>
        /// Update attribtue Formula - Updates the attribute value calculations and the custom description at once.
        /// The old and new attributes are handed to the changelog service to create a changelog entry,
        /// then the change is propagated to the network partner attributes.
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public async Task<BusinessResponse> UpdateAttributeFormula(UpdateAttributeFormulaCommand command)
        {
            // The response is never given an error here, so callers receive an empty response on
            // success.
            BusinessResponse response = new ();

            var attrFb = Builders<RuleConfig>.Filter;

            // Snapshot of the global documents before the write, passed to the changelog as the
            // old state.
            var oldRules = await advanceRuleMongoRepository.GetItemsAsync<RuleConfig>(attrFb
                .In(x => x.ItemId, command.Updates.Select(x => x.AttributeItemId)));

            var updateModelList = command.Updates.Select(update =>
            {
                // Incoming calculations are converted to stored formulas and replace
                // ValueCalculations wholesale. StatusCalculations is not touched by this command.
                var valueCalculation = update.ValueCalculations
                    .Select(calculation => calculation.ToAttributeValidationFormula())
                    .ToList();

                var def = Builders<RuleConfig>.Update
                    .Set(x => x.LastUpdateDate, DateTime.UtcNow)
                    .Set(x => x.ValueCalculations, valueCalculation);

                // CustomDescription is written only when flagged, so an unflagged update with a
                // null description keeps the stored one.
                if (update.CustomDescriptionUpdated)
                {
                    def = def.Set(x => x.CustomDescription, update.CustomDescription);
                }

                // An AttributeItemId with no matching global document produces an update that
                // changes nothing.
                return new UpdateOneModel<RuleConfig>(attrFb.Eq(x => x.ItemId, update.AttributeItemId), def);
            }).ToList();

            await advanceRuleMongoRepository.BulkWriteAsync(updateModelList);

            // Runs before the re-read below, so the new snapshot already carries the regenerated
            // SearchKeywords.
            await GenerateAttributeSearchField(new() { AttrItemIds = [.. command.Updates.Select(x => x.AttributeItemId)] });

            // Re-read after the write, so the changelog compares the stored old and new versions
            // rather than the command payload.
            var newRules = await advanceRuleMongoRepository.GetItemsAsync<RuleConfig>(attrFb
                .In(x => x.ItemId, command.Updates.Select(x => x.AttributeItemId)));

            // handle changelog creation
            await ruleConfigurationChangelogService.HandleRuleUpdate(oldRules, newRules);

            // Pushes the new formulas to every partner copy. Propagation requires the global
            // document to exist for each partner copy it finds, because it looks the global
            // attribute up with First.
            await PropagateGlobalAttributeChangeToNwp(
                new GlobalAttributeChangePropagateCommand()
                {
                    AttributeItemIds = [.. command.Updates.Select(update => update.AttributeItemId)],
                });

            return response;
        }

        #endregion

        #region Generate attribute search field for global & nwp configurations
        /// <summary>
        /// Rebuilds SearchKeywords from the stored documents. AttrItemIds refreshes the global
        /// documents with those ItemIds and every partner copy pointing at them. NwpAttrItemIds
        /// refreshes partner copies by their own ItemId. Either list may be null or empty and is
        /// then skipped. Exceptions are logged and returned as an error message instead of being
        /// thrown.
        /// </summary>
        public async Task<BusinessResponse> GenerateAttributeSearchField(GenerateAttributeSearchFieldCommand command)
        {
            BusinessResponse commandResponse = new ();

            try
            {
                // The null-conditional makes a null list compare as null > 0, which is false, so
                // no query runs.
                if (command.AttrItemIds?.Count > 0)
                {
                    var attrFb = Builders<RuleConfig>.Filter;

                    var attributeConfig = await advanceRuleMongoRepository.GetItemsAsync(attrFb
                        .In(x => x.ItemId, command.AttrItemIds));

                    // ToSearchField is computed from the document as read now, which is why every
                    // caller invokes this after its data writes.
                    List<UpdateOneModel<RuleConfig>> attrModelList = attributeConfig.Select(attr => new UpdateOneModel<RuleConfig>(
                        attrFb.Eq(x => x.ItemId, attr.ItemId),
                        Builders<RuleConfig>.Update.Set(x => x.SearchKeywords, attr.ToSearchField()))).ToList();

                    await advanceRuleMongoRepository.BulkWriteAsync(attrModelList);

                    var orgAttrFb = Builders<OrganizationRuleConfiguration>.Filter;

                    // Partner copies are selected through ObritecAttributeItemId, not their own
                    // ItemId, so one global id refreshes all partners' copies.
                    var orgAttributeConfig = await advanceRuleMongoRepository.GetItemsAsync(orgAttrFb
                        .In(x => x.ObritecAttributeItemId, command.AttrItemIds));

                    List<UpdateOneModel<OrganizationRuleConfiguration>> orgAttrModelList = orgAttributeConfig.Select(attr => new UpdateOneModel<OrganizationRuleConfiguration>(
                        orgAttrFb.Eq(x => x.ItemId, attr.ItemId),
                        Builders<OrganizationRuleConfiguration>.Update.Set(x => x.SearchKeywords, attr.ToSearchField()))).ToList();

                    await advanceRuleMongoRepository.BulkWriteAsync(orgAttrModelList);
                }

                // Independent of the block above. A command may carry both lists, and both are
                // processed.
                if (command.NwpAttrItemIds?.Count > 0)
                {
                    var nwpAttrFb = Builders<OrganizationRuleConfiguration>.Filter;

                    var nwpAttributeConfig = await advanceRuleMongoRepository.GetItemsAsync(nwpAttrFb
                        .In(x => x.ItemId, command.NwpAttrItemIds));

                    List<UpdateOneModel<OrganizationRuleConfiguration>> nwpAttrModelList = nwpAttributeConfig.Select(attr => new UpdateOneModel<OrganizationRuleConfiguration>(
                        Builders<OrganizationRuleConfiguration>.Filter.Eq(x => x.ItemId, attr.ItemId),
                        Builders<OrganizationRuleConfiguration>.Update.Set(x => x.SearchKeywords, attr.ToSearchField()))).ToList();

                    await advanceRuleMongoRepository.BulkWriteAsync(nwpAttrModelList);
                }
            }
            catch (Exception ex)
            {
                // Logging and the error message happen only here. Callers in this class do not
                // check the returned response.
                logger.LogError(ex, "Error in GenerateAttributeSearchFieldCommandHandler");
                commandResponse.AddErrorMessage(ex.Message, "GenerateAttributeSearchFieldCommandHandler");
            }

            return commandResponse;
        }
        #endregion

        #region Update Attribute Formula For Nwp

        /// <summary>
        /// Update network partner attribute formula - Updates the network partner attribute value calculations and the custom description at once.
        /// Global formulas keep their global definition; only their enabled state and order are taken from the update.
        /// The old and new network partner attributes are handed to the changelog service to create a changelog entry.
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public async Task<BusinessResponse> UpdateNwpAttributeFormula(UpdateNwpAttributeFormulaCommand command)
        {
            // The response is never given an error here, so callers receive an empty response on
            // success.
            BusinessResponse response = new ();
            // Ids here are partner-copy ItemIds, not global attribute ids.
            List<string> nwpAttrItemIds = [.. command.Updates.Select(x => x.AttributeItemId)];

            // Get Attribute from database to later use as old attribute model
            List<OrganizationRuleConfiguration> nwpAttrList = await advanceRuleMongoRepository.Find(Builders<OrganizationRuleConfiguration>.Filter.In(x => x.ItemId, nwpAttrItemIds))
                .ToListAsync();

            // Copy of the state before the write, kept as the changelog's old version.
            var oldRules = nwpAttrList.Clone();

            // Loads the global attributes behind these partner copies so submitted formulas can be
            // matched to their global definitions.
            List<RuleConfig> attributes = await advanceRuleMongoRepository.Find(Builders<RuleConfig>.Filter.In(x => x.ItemId, nwpAttrList.Select(x => x.ObritecAttributeItemId)))
                .ToListAsync();

            // One pool of global formulas from both value and status calculations. It is matched
            // by formula ItemId only, across all loaded attributes.
            List<RuleFormula> globalFormulaList = [.. attributes.SelectMany(x => x.ValueCalculations)];
            globalFormulaList.AddRange(attributes.SelectMany(x => x.StatusCalculations));

            var updateModelList = command.Updates.Select(formulaUpdate =>
            {
                // First throws if an update names a partner copy that was not found, which aborts
                // the whole command before any write.
                OrganizationRuleConfiguration nwpAttribute = nwpAttrList.First(x => x.ItemId == formulaUpdate.AttributeItemId);
                FilterDefinition<OrganizationRuleConfiguration> filter = Builders<OrganizationRuleConfiguration>.Filter.Eq(x => x.ItemId, formulaUpdate.AttributeItemId);

                var valueCalculation = formulaUpdate.ValueCalculations.Select(calculation =>
                {
                    var formula = calculation.ToAttributeValidationFormula();

                    // Get Global Formula to Get IsGlobal Property, since nwp formula cannot be updated
                    RuleFormula? globalFormula = globalFormulaList.FirstOrDefault(x => x.ItemId == formula.ItemId);

                    if (globalFormula == null)
                    {
                        // Formulas unknown to the global pool are stored as local, whatever
                        // IsGlobal the client sent.
                        formula.IsGlobal = false;
                        return formula;
                    }

                    // For a global formula, only IsEnabledForNwp and Order come from the update.
                    // Every other field is taken from the stored global definition, and that
                    // pooled object is what gets stored.
                    globalFormula.IsEnabledForNwp = formula.IsEnabledForNwp;
                    globalFormula.Order = formula.Order;

                    return globalFormula;
                });

                // Only ValueCalculations is replaced. The partner copy's StatusCalculations stays
                // as stored.
                var def = Builders<OrganizationRuleConfiguration>.Update
                    .Set(x => x.ValueCalculations, valueCalculation);

                // Sets CustomDescriptionUpdatedForNwp together with the description. Propagation
                // checks that flag to keep a partner description instead of the global one.
                if (formulaUpdate.CustomDescriptionUpdatedForNwp)
                {
                    def = def.Set(x => x.CustomDescriptionUpdatedForNwp, true)
                        .Set(x => x.CustomDescription, formulaUpdate.CustomDescription);
                }

                return new UpdateOneModel<OrganizationRuleConfiguration>(filter, def);
            }).ToList();

            await advanceRuleMongoRepository.BulkWriteAsync(updateModelList);

            // Generate search fiels for nwp configs
            await GenerateAttributeSearchField(new() { NwpAttrItemIds = [.. command.Updates.Select(x => x.AttributeItemId)] });

            // Re-read after the write and search update, passed to the changelog as the new
            // version.
            var nwpAttributes = await advanceRuleMongoRepository.Find(
            Builders<OrganizationRuleConfiguration>.Filter.In(x => x.ItemId, nwpAttrItemIds)).ToListAsync();

            await ruleConfigurationChangelogService.HandleOrganizationRuleUpdate(oldRules, nwpAttributes);

            return response;
        }

        #endregion

        #region PropagateGlobalAttributeChangeToNwp
        /// <summary>
        /// Update NWP attribute formula - When an admin updates a global attribute in the MP-Rule autamatically update a formula of all related NWPs
        /// with their local attribute settings.
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public async Task<BusinessResponse> PropagateGlobalAttributeChangeToNwp(GlobalAttributeChangePropagateCommand command)
        {
            // The response is never given an error here, so callers receive an empty response on
            // success.
            BusinessResponse response = new ();

            List<string> attrItemIds = command.AttributeItemIds;

            // Global attributes whose formulas are the new baseline.
            List<RuleConfig> globalAttrConfigs = await advanceRuleMongoRepository.Find(Builders<RuleConfig>.Filter.In(x => x.ItemId, attrItemIds))
                .ToListAsync();

            // Get Network Partner attribute configurations
            List<OrganizationRuleConfiguration> nwpAttrConfigs = await advanceRuleMongoRepository.Find(Builders<OrganizationRuleConfiguration>.Filter.In(x => x.ObritecAttributeItemId, attrItemIds))
                .ToListAsync();

            // Copy of the state before the write, used as the changelog's old version.
            var oldRules = nwpAttrConfigs.Clone();

            // Create update model list to insert all attributes at once
            List<UpdateOneModel<OrganizationRuleConfiguration>> nwpAttrModelList = nwpAttrConfigs.Select(nwpAttrConfig =>
            {
                // Throws if a partner copy refers to a global attribute that was not loaded.
                RuleConfig globalAttrConfig = globalAttrConfigs.First(x => x.ItemId == nwpAttrConfig.ObritecAttributeItemId);

                // get calculations of nwp and add them to the end of global value and status calculations
                var globalValidationRules = nwpAttrConfig.ValueCalculations.Where(x => x.IsGlobal).ToList();

                var globalStatusRules = nwpAttrConfig.StatusCalculations.Where(x => x.IsGlobal).ToList();

                List<RuleFormula> globalRules = [.. globalValidationRules, .. globalStatusRules];
                // A separate copy is taken because the partner's lists are reassigned below, and
                // the enabled states must be read from the old formulas.
                var nwpGlobalRulesCopy = globalRules.CreateCopy();

                // Update Status Calculations
                var statusRulesToBeInserted = nwpAttrConfig.StatusCalculations.Where(x => !x.IsGlobal).ToList();

                if (statusRulesToBeInserted.Any())
                {
                    // Starts from a clone of the global status list, so the inserts and
                    // renumbering below do not alter the global document's objects.
                    var statusCalculation = globalAttrConfig.StatusCalculations.Clone();

                    statusRulesToBeInserted.ForEach(item =>
                    {
                        // Each local formula is placed using its previous Order value, one after
                        // another in the order they appeared on the partner copy.
                        statusCalculation.InsertAfter(item.Order, item);
                    });

                    // Renumbers Order to match list position. For example, three global formulas
                    // plus one local give orders 0, 1, 2, 3.
                    statusCalculation.Select((value, index) => new { value, index })
                         .ToList().ForEach(item =>
                         {
                             item.value.Order = item.index;
                         });

                    nwpAttrConfig.StatusCalculations = statusCalculation;
                }
                else
                {
                    // With no local formulas the partner list becomes a copy of the global list,
                    // keeping the global Order values.
                    nwpAttrConfig.StatusCalculations = globalAttrConfig.StatusCalculations.Clone();
                }

                // Update Validation Calculations
                var validationRulesToBeInserted = nwpAttrConfig.ValueCalculations.Where(x => !x.IsGlobal).ToList();

                if (validationRulesToBeInserted.Any())
                {
                    // Cloned for the same reason as the status list, so the global document stays
                    // unchanged.
                    var valueCalculations = globalAttrConfig.ValueCalculations.Clone();

                    validationRulesToBeInserted.ForEach(item =>
                    {
                        valueCalculations.InsertAfter(item.Order, item);
                    });

                    // Positions are again rewritten as 0..n-1 after all local formulas are placed.
                    valueCalculations.Select((value, index) => new { value, index })
                         .ToList()
                         .ForEach(item =>
                         {
                             item.value.Order = item.index;
                         });

                    nwpAttrConfig.ValueCalculations = valueCalculations;
                }
                else
                {
                    // No local value formulas: the partner copy takes the global value list as is.
                    nwpAttrConfig.ValueCalculations = globalAttrConfig.ValueCalculations.Clone();
                }

                List<RuleFormula> nwpCalculationList = [.. nwpAttrConfig.ValueCalculations, .. nwpAttrConfig.StatusCalculations];

                // Restores each global formula's earlier IsEnabledForNwp from the saved copy. A
                // global formula the partner did not have before keeps the value carried by the
                // global list.
                nwpCalculationList.ForEach(nwpRule =>
                {
                    var oldRuleConfig = nwpGlobalRulesCopy.FirstOrDefault(x => x.ItemId == nwpRule.ItemId);

                    if (oldRuleConfig != null)
                    {
                        nwpRule.IsEnabledForNwp = oldRuleConfig.IsEnabledForNwp;
                    }
                });

                // A partner description is kept only if it was explicitly set for the partner.
                // Otherwise the global description is used.
                var customAttributeDescription = nwpAttrConfig.CustomDescriptionUpdatedForNwp
                    ? nwpAttrConfig.CustomDescription
                    : globalAttrConfig.CustomDescription;

                // Writes both rebuilt lists and the chosen description in one update per partner
                // copy.
                UpdateDefinition<OrganizationRuleConfiguration> tempUpdate = Builders<OrganizationRuleConfiguration>.Update
                    .Set(x => x.StatusCalculations, nwpAttrConfig.StatusCalculations)
                    .Set(x => x.ValueCalculations, nwpAttrConfig.ValueCalculations)
                    .Set(x => x.CustomDescription, customAttributeDescription);

                return new UpdateOneModel<OrganizationRuleConfiguration>(
                    Builders<OrganizationRuleConfiguration>.Filter.Eq(x => x.ItemId, nwpAttrConfig.ItemId),
                    tempUpdate);
            }).ToList();

            await advanceRuleMongoRepository.BulkWriteAsync(nwpAttrModelList);
            // AttrItemIds re-indexes the global documents and all partner copies of these
            // attributes.
            await GenerateAttributeSearchField(new() { AttrItemIds = command.AttributeItemIds });

            // Same filter as the first read, so the changelog compares the same set of partner
            // copies.
            List<OrganizationRuleConfiguration> newRules = await advanceRuleMongoRepository.Find(Builders<OrganizationRuleConfiguration>.Filter.In(x => x.ObritecAttributeItemId, attrItemIds))
                .ToListAsync();

            await ruleConfigurationChangelogService.HandleOrganizationRuleUpdate(oldRules, newRules);

            return response;
        }
        #endregion

        #region CloneConfiguration
        /// <summary>
        /// Copies selected settings from the source partner's attribute copies to each target
        /// partner's copies with the same AttributeId. Any exception is logged and returned as
        /// ERROR_CLONING_CONFIGURATION with its message.
        /// </summary>
        public async Task<BusinessResponse> CloneConfiguration(CloneConfigurationCommand command)
        {
            BusinessResponse response = new ();
            try
            {
                // The whole command is serialised into the log message.
                logger.LogInformation("Inside CloneConfigurationCommandHandler -> Payload " + Newtonsoft.Json.JsonConvert.SerializeObject(command));

                // All configurations of the source partner, which supply the values written to the
                // targets.
                var targetConfiguration = await advanceRuleMongoRepository.Find<OrganizationRuleConfiguration>(x => x.NetworkPartnerNr == command.SourcePartnerNr).ToListAsync();

                // Target documents are matched by AttributeId and partner number, not by
                // ObritecAttributeItemId. The same filter is used for the before and after
                // snapshots.
                FilterDefinition<OrganizationRuleConfiguration> oldRulesFilter = Builders<OrganizationRuleConfiguration>
                    .Filter.And(
                        Builders<OrganizationRuleConfiguration>.Filter.In(x => x.AttributeId, targetConfiguration.Select(x => x.AttributeId)),
                        Builders<OrganizationRuleConfiguration>.Filter.In(x => x.NetworkPartnerNr, command.TargetPartnerNrList));

                List<OrganizationRuleConfiguration> oldRules = await advanceRuleMongoRepository.GetItemsAsync(oldRulesFilter);

                // The selected clone operations are started together. Each writes a different set
                // of fields, so they do not overwrite each other.
                List<Task> updateTaskList = [];

                if (command.CloneFormula)
                {
                    updateTaskList.Add(CloneFormula(command, targetConfiguration));
                }

                if (command.CloneEditableStatus)
                {
                    updateTaskList.Add(CloneEditableStatus(command, targetConfiguration));
                }

                if (command.CloneContractTypeConfiguration)
                {
                    updateTaskList.Add(CloneContractTypeConfiguration(command, targetConfiguration));
                }

                // Waits for all started writes. If one fails, its exception surfaces here and goes
                // to the catch block.
                await Task.WhenAll(updateTaskList);

                // Re-read with the same filter after all writes, as the changelog's new version.
                List<OrganizationRuleConfiguration> newRules = await advanceRuleMongoRepository.GetItemsAsync(oldRulesFilter);

                await ruleConfigurationChangelogService.HandleOrganizationRuleUpdate(oldRules, newRules);
            }
            catch (Exception ex)
            {
                response.AddErrorMessage("ERROR_CLONING_CONFIGURATION", ex.Message);
                logger.LogError(ex, ex.Message);
            }

            return response;
        }

        /// <summary>
        /// One UpdateMany per source configuration copies both calculation lists verbatim onto
        /// every target partner's copy with the same AttributeId. For example, 5 source
        /// configurations and 2 targets give 5 models, each updating up to both targets.
        /// </summary>
        private async Task CloneFormula(CloneConfigurationCommand command, List<OrganizationRuleConfiguration> sourceConfigs)
        {
            IEnumerable<UpdateManyModel<OrganizationRuleConfiguration>> modelList =
            [
                .. sourceConfigs.Select(config =>
                {
                    UpdateDefinition<OrganizationRuleConfiguration> def = Builders<OrganizationRuleConfiguration>.Update
                        .Set(x => x.ValueCalculations, config.ValueCalculations)
                        .Set(x => x.StatusCalculations, config.StatusCalculations);

                    return new UpdateManyModel<OrganizationRuleConfiguration>(Builders<OrganizationRuleConfiguration>
                        .Filter.And(Builders<OrganizationRuleConfiguration>.Filter
                        .Eq(x => x.AttributeId, config.AttributeId), Builders<OrganizationRuleConfiguration>
                        .Filter.In(x => x.NetworkPartnerNr, command.TargetPartnerNrList)), def);
                }),
            ];

            await advanceRuleMongoRepository.BulkWriteAsync(modelList);
        }

        /// <summary>
        /// Copies the use-global flag together with IsEditable, so a target follows global
        /// editability exactly when the source does.
        /// </summary>
        private async Task CloneEditableStatus(
            CloneConfigurationCommand command,
            List<OrganizationRuleConfiguration> sourceConfigs)
        {
            IEnumerable<UpdateManyModel<OrganizationRuleConfiguration>> modelList =
            [
                .. sourceConfigs.Select(config =>
                {
                    UpdateDefinition<OrganizationRuleConfiguration> def = Builders<OrganizationRuleConfiguration>.Update
                        .Set(x => x.UseGlobalAttributeEditableConfigurations, config.UseGlobalAttributeEditableConfigurations)
                        .Set(x => x.IsEditable, config.IsEditable);

                    return new UpdateManyModel<OrganizationRuleConfiguration>(Builders<OrganizationRuleConfiguration>
                        .Filter.And(Builders<OrganizationRuleConfiguration>.Filter
                        .Eq(x => x.AttributeId, config.AttributeId), Builders<OrganizationRuleConfiguration>
                        .Filter.In(x => x.NetworkPartnerNr, command.TargetPartnerNrList)), def);
                }),
            ];

            await advanceRuleMongoRepository.BulkWriteAsync(modelList);
        }

        /// <summary>
        /// Copies the use-global contract-type flag together with the contract types, so each
        /// target mirrors the source's choice between global and local contract types.
        /// </summary>
        private async Task CloneContractTypeConfiguration(
            CloneConfigurationCommand command,
            List<OrganizationRuleConfiguration> sourceConfigs)
        {
            IEnumerable<UpdateManyModel<OrganizationRuleConfiguration>> modelList =
            [
                .. sourceConfigs.Select(config =>
                {
                    UpdateDefinition<OrganizationRuleConfiguration> def = Builders<OrganizationRuleConfiguration>.Update
                        .Set(x => x.UseGlobalContractTypeConfigurations, config.UseGlobalContractTypeConfigurations)
                        .Set(x => x.ObritecContractTypes, config.ObritecContractTypes);

                    return new UpdateManyModel<OrganizationRuleConfiguration>(Builders<OrganizationRuleConfiguration>
                        .Filter.And(Builders<OrganizationRuleConfiguration>.Filter
                        .Eq(x => x.AttributeId, config.AttributeId), Builders<OrganizationRuleConfiguration>
                        .Filter.In(x => x.NetworkPartnerNr, command.TargetPartnerNrList)), def);
                }),
            ];

            await advanceRuleMongoRepository.BulkWriteAsync(modelList);
        }
        #endregion
    }
}
