/*
 * Loads rule attributes from a Mongo-backed repository and hands them to ExpressionParser to check
 * an expression, to evaluate one, or to evaluate a whole flow through ExpId. ValidateExpression
 * and ExecuteFlow choose the attribute source the same way. With no network partner number they
 * use every RuleConfiguration document; otherwise they use only the OrganizationRuleConfiguration
 * documents for that partner. GetAutocompleteSuggestion combines attributes, schema endpoints and
 * reserved keywords into one list. The injected ExpFunctionFactory is handed to every parser and
 * ExpId created here, so function calls inside expressions are built the same way on every path.
 */
using AdvanceRule.Core.Contracts;
using AdvanceRule.Entities.OpenApi;
using AdvanceRule.Entities.OpenApi.Models;
using AdvanceRule.Entities.Rule;
using AdvanceRule.Shared;
using AdvanceRule.Shared.Enums.ObritecAttribute;
using AdvanceRule.Shared.Models;
using Expression.Core.Model;
using Expression.Query;
using Expression.Query.Models;
using ExpressionParser.Class;
using ExpressionParser.Exceptions;
using ExpressionParser.Extensions.Mappers;
using ExpressionParser.Model;
using ExpressionParser.Model.ExpressionModels;
using ExpressionParser.Model.Factories;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ExpressionParser.Services;

using RuleConfiguration = AdvanceRule.Entities.Rule.RuleConfiguration;

public class ExpressionService
{
    private readonly IAdvanceRuleMongoRepository Repository;
    private readonly ExpFunctionFactory ExpFunctionFactory;

    public ExpressionService(IAdvanceRuleMongoRepository repository,
        ExpFunctionFactory expFunctionFactory)
    {
        Repository = repository;

        ExpFunctionFactory = expFunctionFactory;
    }

    /// <summary>
    /// An empty expression returns an empty response at once. A parse failure adds an
    /// INVALID_EXPRESSION error to the response, while an unknown InContextOf attribute throws
    /// instead.
    /// </summary>
    public async Task<BusinessResponse> ValidateExpression(VerifyExpressionQuery expression)
    {
        BusinessResponse response = new();

        if (expression.Expression.Length == 0)
            return response;

        List<MappedAttributeForParser> mappedAttributes = [];
        // A null or empty partner number selects the global rules. Any other value restricts the
        // source to that partner's organization rules, so the two sources are never merged.
        if (string.IsNullOrEmpty(expression.NetworkPartnerNumber))
        {
            //Get Basic Flow Attributes:
            var definition = Builders<RuleConfiguration>.Filter.Empty;
            List<RuleConfiguration>? basicFlowRules =
                await Repository.Find(definition).ToListAsync();

            if (basicFlowRules != null)
            {
                mappedAttributes = basicFlowRules
                    .Select(x => x.MapAttributeForParser())
                    .ToList();
            }
        }
        else
        {
            //Get Organization Flow Attributes
            var definition = Builders<OrganizationRuleConfiguration>.Filter
                .Eq(x => x.NetworkPartnerNr, expression.NetworkPartnerNumber);
            List<OrganizationRuleConfiguration>? customFlowRules =
                await Repository.Find(definition).ToListAsync();

            if (customFlowRules != null)
            {
                mappedAttributes = customFlowRules
                    .Select(x => x.MapAttributeForParser())
                    .ToList();
            }
        }

        //Get FieldEntries from rule schema model:
        var schemaModels = await Repository.GetItemsAsync<RuleApiSchemaModel>(Builders<RuleApiSchemaModel>.Filter.Empty);
        // Schema fields whose type is in AllowSchemaFields become extra attributes with no
        // expressions and no default, so expressions can reference them by field name. Fields of
        // other types are dropped.
        IEnumerable<FieldEntry> allFields = schemaModels
            .SelectMany(model => model.Fields)
            .Where(field => BusinessConstants.AllowSchemaFields.Contains(field.Type));

        List<MappedAttributeForParser> mappedAttributesList = [];

        mappedAttributesList.AddRange(mappedAttributes);
        // Schema fields are appended after the rule attributes, and List.Find returns the first
        // match. If a name appears in both, later lookups see the rule attribute.
        mappedAttributesList.AddRange(allFields.Select(field => new MappedAttributeForParser()
        {
            AttributeId = field.FieldName,
            ValueCalculationExpressions = [],
            AttributeDefaultValue = null
        }));
        mappedAttributes = mappedAttributesList;

        // Unsaved edits replace the stored calculation expressions of matching attributes, so
        // validation sees the draft before it is saved, and the default value is kept. Example: if
        // UnsavedExpressions has an entry for attribute X, X's stored expressions are swapped for
        // that entry's CalculationExpressions. Attributes without an entry pass through unchanged.
        mappedAttributes = mappedAttributes.Select(attrib =>
        {
            var expr = expression.UnsavedExpressions.Find(expr => expr.AttributeId == attrib.AttributeId);
            if (expr == null)
            {
                return attrib;
            }

            return new MappedAttributeForParser
            {
                AttributeId = attrib.AttributeId,
                AttributeDefaultValue = attrib.AttributeDefaultValue,
                ValueCalculationExpressions = expr.CalculationExpressions
            };
        }).ToList();

        // The context attribute must exist among the rule attributes or schema fields, because the
        // parser is given it as the meaning of this. Otherwise a plain Exception is thrown rather
        // than a response error.
        if (mappedAttributes.Find(el => el.AttributeId == expression.InContextOf) == null)
        {
            throw new Exception("Invalid context provided. No Attribute or Variable named: " + expression.InContextOf);
        }

        // AttributeValues and Collector are not set here; this path only parses, checks
        // dependencies and tests validity, and never calls GetCalculatedValue.
        var parser = new ExpressionParser(ExpFunctionFactory)
        {
            AllAttributes = mappedAttributes,
            AttributeThisForCurrentExpression = expression.InContextOf,
        };

        parser.ParseExpression(expression.Expression);
        // Dependency checking runs after parsing, on the same parser instance.
        parser.CheckDependency();

        if (!parser.IsValidParsedExpression())
        {
            response.AddErrorMessage("INVALID_EXPRESSION", "Expression is not valid");
        }
        return response;
    }

    /// <summary>
    /// Suggestions come from every RuleConfiguration document regardless of partner. They are
    /// listed in order: attributes and variables, then endpoint operation ids as functions, then
    /// reserved keywords.
    /// </summary>
    public async Task<BusinessResponse<List<AutocompleteSuggestion>>> GetAutocompleteSuggestion(GetAutocompleteSuggestionQuery query)
    {
        List<RuleConfiguration> attributes = await Repository.Find(Builders<RuleConfiguration>.Filter.Empty).ToListAsync();
        List<RuleApiSchemaEndpoint> endpoints = await Repository.Find(Builders<RuleApiSchemaEndpoint>.Filter.Empty).ToListAsync();

        List<AutocompleteSuggestion> suggestions =
        [
            .. attributes.Select(x => new AutocompleteSuggestion
            {
                Type = x.AttributeType == RuleConfigurationTypeEnum.Variable ? SuggestionType.Variable : SuggestionType.Attribute,
                Value = x.AttributeId
            }),
            .. endpoints.Select(x => new AutocompleteSuggestion { Type = SuggestionType.Function, Value = x.OperationId }),
            .. ReservedKeywords.ReservedKeywordsList.Select(x => new AutocompleteSuggestion { Type = SuggestionType.ReservedKeywords, Value = x }),
        ];

        return new BusinessResponse<List<AutocompleteSuggestion>> { Data = suggestions };
    }

    /// <summary>
    /// Builds an ExpId node for flowId from the caller's input values and the mapped attributes,
    /// and returns the result of its Calculate.
    /// </summary>
    public async Task<object> ExecuteFlow(string flowId,
        IDictionary<string, ValueWithType> values,
        string networkPartnerNumber)
    {
        // A new collector is made for each call, so values gathered while one flow runs stay with
        // that execution.
        AttributeValueCollector attributeCollector = new();

        List<MappedAttributeForParser> mappedAttributes = [];
        // Attributes are chosen the same way as in ValidateExpression. Schema fields and unsaved
        // expressions are not added on this path.
        if (string.IsNullOrEmpty(networkPartnerNumber))
        {
            //Get Basic Flow Attributes:
            var definition = Builders<RuleConfiguration>.Filter.Empty;
            List<RuleConfiguration>? basicFlowRules =
                await Repository.Find(definition).ToListAsync();

            if (basicFlowRules != null)
            {
                mappedAttributes = basicFlowRules
                    .Select(x => x.MapAttributeForParser())
                    .ToList();
            }
        }
        else
        {
            //Get Organization Flow Attributes
            var definition = Builders<OrganizationRuleConfiguration>.Filter
                .Eq(x => x.NetworkPartnerNr, networkPartnerNumber);
            List<OrganizationRuleConfiguration>? customFlowRules =
                await Repository.Find(definition).ToListAsync();

            if (customFlowRules != null)
            {
                mappedAttributes = customFlowRules
                    .Select(x => x.MapAttributeForParser())
                    .ToList();
            }
        }

        return new ExpId(flowId, values, attributeCollector, mappedAttributes, ExpFunctionFactory)
            .Calculate();
    }

    /// <summary>
    /// Evaluates a single expression for currentAttr with the caller's attributes, input values and
    /// collector, so several calls can share one collector.
    /// </summary>
    public object CalculateExpression(string expression,
       string currentAttr,
       List<MappedAttributeForParser> allAttributes,
       IDictionary<string, ValueWithType> values,
       AttributeValueCollector collector)
    {
        try
        {
            var parser = new ExpressionParser(ExpFunctionFactory)
            {
                AllAttributes = allAttributes,
                AttributeThisForCurrentExpression = currentAttr,
                AttributeValues = values,
                Collector = collector
            };

            parser.ParseExpression(expression);

            // An invalid parse is raised as ExpressionSyntaxError, which the catch below rewraps
            // like any other failure.
            if (!parser.IsValidParsedExpression())
            {
                throw new ExpressionSyntaxError("Expression is not valid");
            }

            return parser.GetCalculatedValue();
        }
        catch (Exception e)
        {
            // Every exception, ExpressionSyntaxError included, is rethrown as a plain Exception
            // whose message names the attribute and the expression. Only the original message is
            // carried over.
            throw new Exception($"{currentAttr} had an error calculating {expression} with error: {e.Message}");
        }
    }
}
