/*
 * Tests the expression language and the routes that validate, suggest and run it. Route tests save
 * attributes with formulas through App and then call ValidateExpression, GetAutocompleteSuggestion
 * or ExecuteFlow; the others resolve ExpressionService directly. The class shares one database, so
 * each test saves attribute ids of its own.
 */
using AdvanceRule.Entities.OpenApi;
using Expression.Core.Model;
using ExpressionParser.Class;
using ExpressionParser.Model;
using ExpressionParser.Services;
using System.Text.Json;
using static Backend.Tests.App;

namespace Backend.Tests;

public class ExpressionTests(App app) : IClassFixture<App>
{
    /// <summary>
    /// Wraps a number as its text with type Number, e.g. 12 becomes Value "12".
    /// </summary>
    private static ValueWithType Number(double value) => new() { Value = value.ToString(), Type = ExpressionParser.Model.ValueType.Number };

    /// <summary>
    /// Evaluates in the context of an attribute Ctx that has no formulas, with no input values and
    /// a fresh collector.
    /// </summary>
    private object Calc(string expression) =>
        app.Service<ExpressionService>().CalculateExpression(expression, "Ctx",
            [new MappedAttributeForParser { AttributeId = "Ctx", ValueCalculationExpressions = [] }], new Dictionary<string, ValueWithType>(), new AttributeValueCollector());

    [Fact]
    public async Task ValidateExpression_accepts_known_attributes_and_rejects_unknown_ones()
    {
        await app.SaveAttribute("Base", Formula("b1", null, "10"));
        await app.SaveAttribute("Rate");
        await app.SaveAttribute("trueBase");
        await app.SaveAttribute("nullBase");

        var valid = await app.Post("/Expression/ValidateExpression", new { Expression = "Base * 2", InContextOf = "Rate" });
        // trueBase and nullBase begin with the keywords true and null, yet must be read as the
        // saved attributes.
        var named = await app.Post("/Expression/ValidateExpression", new { Expression = "trueBase + nullBase", InContextOf = "Rate" });
        var invalid = await app.Post("/Expression/ValidateExpression", new { Expression = "Unknown * 2", InContextOf = "Rate" });

        Assert.True(valid.GetProperty("success").GetBoolean());
        Assert.True(named.GetProperty("success").GetBoolean());
        // Post has already checked the HTTP status, so an unknown name comes back as a successful
        // answer whose first error key is INVALID_EXPRESSION.
        Assert.Equal("INVALID_EXPRESSION", invalid.GetProperty("errorMessages")[0].GetProperty("key").GetString());
    }

    [Fact]
    public async Task GetAutocompleteSuggestion_lists_attributes_variables_functions_and_reserved_keywords()
    {
        // The expected suggestion types swap the saved AttributeType: the variable saved with 1
        // comes back as type 2, the one saved with 2 as type 1.
        await app.Post("/RuleConfiguration/SaveVariable", new { VariableId = "SugVariable", AttributeType = 1, ObritecContractTypes = new[] { 1 } });
        await app.Post("/RuleConfiguration/SaveVariable", new { VariableId = "SugAttribute", AttributeType = 2, ObritecContractTypes = new[] { 1 } });
        // An endpoint stored straight in the database is offered by its OperationId as type 3.
        await app.Repository.InsertOneAsync(new RuleApiSchemaEndpoint { OperationId = "getRates", Path = "/rates", HttpMethod = "GET" });

        var suggestions = (await app.Post("/Expression/GetAutocompleteSuggestion", new { })).GetProperty("data").EnumerateArray()
            .Select(x => (x.GetProperty("type").GetInt32(), x.GetProperty("value").GetString())).ToList();

        Assert.Contains((2, "SugVariable"), suggestions);
        Assert.Contains((1, "SugAttribute"), suggestions);
        Assert.Contains((3, "getRates"), suggestions);
        Assert.Contains((4, "AnnualPremium"), suggestions);
        Assert.Equal(26, suggestions.Count(x => x.Item1 == 4));
    }

    [Fact]
    public async Task ExecuteFlow_calculates_an_attribute_from_its_formulas_and_the_values()
    {
        await app.SaveAttribute("Premium", Formula("p1", "RenewalDateDay > 10", "x = AnnualPremium * 2", "AnnualPremium + 1"));

        // With RenewalDateDay 12 the condition holds, so the true branch runs: x = 100 * 2 assigns
        // and yields 200.
        var result = await app.Post("/Expression/ExecuteFlow?flowId=Premium",
            new Dictionary<string, ValueWithType> { ["RenewalDateDay"] = Number(12), ["AnnualPremium"] = Number(100) });

        Assert.Equal(200, result.GetDouble());
    }

    [Fact]
    public void CalculateExpression_calculates_the_attributes_it_uses_and_collects_their_values()
    {
        var collector = new AttributeValueCollector();
        List<MappedAttributeForParser> attributes =
        [
            new() { AttributeId = "Base", ValueCalculationExpressions = [new() { TrueCalculation = "Amount / 4" }] },
            new() { AttributeId = "Total", ValueCalculationExpressions = [] },
        ];

        // Base is no input value, so it is computed from its formula: 10 / 4 = 2.5, then 2.5 + 1 =
        // 3.5, and the collector keeps 2.5 for Base.
        var result = app.Service<ExpressionService>().CalculateExpression("Base + 1", "Total", attributes,
            new Dictionary<string, ValueWithType> { ["Amount"] = Number(10) }, collector);

        Assert.Equal(3.5, result);
        Assert.Equal(2.5, collector.GetAttributeValue("Base")!.Value);
    }

    /// <summary>
    /// Numbers come back as boxed doubles, so 7.0 rather than 7 is expected under object equality;
    /// the rows also show '1' differs from 1, null acts as false in logic, null + 2 gives 2, and an
    /// assignment yields the assigned value.
    /// </summary>
    [Theory]
    [InlineData("1 + 2 * 3", 7.0)]
    [InlineData("(1 + 2) * 3", 9.0)]
    [InlineData("1 + 1 > 1 && 2 < 1 || true", true)]
    [InlineData("'1' == 1", false)]
    [InlineData("'1' != 1", true)]
    [InlineData("null || true", true)]
    [InlineData("null && true", false)]
    [InlineData("false == null", true)]
    [InlineData("!null", true)]
    [InlineData("!true", false)]
    [InlineData("null + 2", 2.0)]
    [InlineData("x = 4 / 2", 2.0)]
    [InlineData("Ctx = 1.5 * 2", 3.0)]
    public void Expression_language_evaluates_precedence_types_null_and_assignment(string expression, object expected)
    {
        Assert.Equal(expected, Calc(expression));
    }

    [Theory]
    [InlineData("1 / 0", "Cannot divide by zero")]
    [InlineData("y = 1", "Only assignment to \"Ctx\" is allowed.")]
    [InlineData("1 + 2 )", "Unexpected ) at position 6")]
    [InlineData("1 + # 2", "Unexpected syntax found at 5")]
    [InlineData("(1 + 2", "Expected type: RBR, but found EOL")]
    [InlineData("!'abc'", "Can't use ! with values that are not boolean like")]
    public void Expression_language_reports_errors(string expression, string message)
    {
        // ThrowsAny accepts any exception type, so only the message text is pinned, as a
        // substring.
        var error = Assert.ThrowsAny<Exception>(() => Calc(expression));
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public async Task ValidateExpression_reports_circular_dependencies()
    {
        await app.SaveAttribute("CycleA", Formula("ca", null, "CycleB + 1"));
        await app.SaveAttribute("CycleB", Formula("cb", null, "CycleA + 1"));
        await app.SaveAttribute("CycleUser");

        // A cycle is not an error message in a successful answer: the route fails with 500 and its
        // body names the attribute.
        var failure = await app.PostFailing("/Expression/ValidateExpression", new { Expression = "CycleA", InContextOf = "CycleUser" });

        Assert.Contains("CycleA is a circular dependency.", failure);
    }

    [Fact]
    public async Task ValidateExpression_accepts_a_value_that_is_no_attribute_used_in_two_formulas()
    {
        // AnnualPremium is no saved attribute and appears in both branches; reading it twice must
        // not be taken for a cycle.
        await app.SaveAttribute("TwicePremium", Formula("tp", "RenewalDateDay > 10", "x = AnnualPremium * 2", "AnnualPremium + 1"));
        await app.SaveAttribute("TwiceDiscount");

        var response = await app.Post("/Expression/ValidateExpression", new { Expression = "TwicePremium * 0.1", InContextOf = "TwiceDiscount" });

        Assert.True(response.GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task ExecuteFlow_takes_the_first_holding_formula_else_the_last_false_branch_and_reads_missing_values_as_null()
    {
        // Score 90 meets the first condition and gives 3; 60 fails it but meets the second and
        // gives 2; 10 meets neither and gives the last formula's false branch 1, not 99.
        await app.SaveAttribute("Tier",
            Formula("t1", "Score > 80", "3", "99", 0),
            Formula("t2", "Score > 50", "2", "1", 1));
        // Missing is not among the values, so it reads as null and the result is 1.
        await app.SaveAttribute("Bonus", Formula("bo", null, "Missing * 2 + 1"));

        async Task<JsonElement> Flow(string flowId, double score) =>
            await app.Post($"/Expression/ExecuteFlow?flowId={flowId}", new Dictionary<string, ValueWithType> { ["Score"] = Number(score) });

        Assert.Equal(3, (await Flow("Tier", 90)).GetDouble());
        Assert.Equal(2, (await Flow("Tier", 60)).GetDouble());
        Assert.Equal(1, (await Flow("Tier", 10)).GetDouble());
        Assert.Equal(1, (await Flow("Bonus", 0)).GetDouble());
    }

    [Fact]
    public async Task ExecuteFlow_for_a_partner_skips_its_disabled_global_formula_and_uses_its_own()
    {
        await app.AddPartners("EX1");
        // Saved after the partner exists, so SaveVariable makes the EX1 copy that ItemId then
        // finds.
        await app.SaveAttribute("Fee", Formula("g1", null, "1"));
        var copyItemId = await app.ItemId("Fee", "EX1");
        // The copy keeps g1 but disables it for EX1 and adds its own enabled formula "5".
        await app.Post("/RuleConfiguration/UpdateNwpAttributeFormula", new
        {
            Updates = new[]
            {
                new { AttributeItemId = copyItemId, ValueCalculations = new object[]
                {
                    new { ItemId = "g1", Order = 0, IsEnabledForNwp = false },
                    new { ItemId = "own1", Order = 1, TrueExpression = "5", IsEnabledForNwp = true },
                } },
            },
        });

        var global = await app.Post("/Expression/ExecuteFlow?flowId=Fee", new { });
        // Without networkPartnerNumber the global formula gives 1; with EX1 the disabled g1 is
        // skipped and own1 gives 5.
        var partner = await app.Post("/Expression/ExecuteFlow?flowId=Fee&networkPartnerNumber=EX1", new { });

        Assert.Equal(1, global.GetDouble());
        Assert.Equal(5, partner.GetDouble());
    }
}
