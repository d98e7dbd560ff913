/*
 * Tests the rule-configuration routes end to end through App: saving, searching and deleting
 * attributes, their copies for network partners, formulas, change logs, cloning between partners,
 * configuration flags, paging and partner lookups. Most tests add partners before saving an
 * attribute, because saving makes a copy for each partner that already exists; later calls reach
 * either the global attribute or a partner's copy, each by its own item id. One class-fixture
 * database serves all tests, so each uses partner numbers, attribute ids and search words of its
 * own.
 */
using System.Text.Json;
using AdvanceRule.Entities.Rule;
using MongoDB.Driver;
using static Backend.Tests.App;

namespace Backend.Tests;

using RuleConfiguration = AdvanceRule.Entities.Rule.RuleConfiguration;

public class RuleConfigurationTests(App app) : IClassFixture<App>
{
    /// <summary>
    /// Answers the first error's message text, or null when errorMessages is empty; tests compare
    /// it with codes such as VARIABLE_ID_INVALID_FORMAT.
    /// </summary>
    private static string? Key(JsonElement response) => response.GetProperty("errorMessages").EnumerateArray().Select(x => x.GetProperty("message").GetString()).FirstOrDefault();

    /// <summary>
    /// The true expressions of an attribute's formulas, in the order the answer lists them.
    /// </summary>
    private static List<string?> TrueExpressions(JsonElement attribute) =>
        attribute.GetProperty("valueCalculations").EnumerateArray().Select(x => x.GetProperty("trueExpression").GetString()).ToList();

    private async Task<List<JsonElement>> ChangeLogs(string ruleItemId) =>
        (await app.Post("/RuleConfiguration/GetRuleChangeLogs", new { RuleItemIds = new[] { ruleItemId } })).GetProperty("data").EnumerateArray().ToList();

    /// <summary>
    /// Posts one formula for one attribute; CustomDescriptionUpdated is true only when a
    /// description is passed.
    /// </summary>
    private Task<JsonElement> UpdateFormula(string itemId, object formula, string? customDescription = null) =>
        app.Post("/RuleConfiguration/UpdateAttributeFormula", new { Updates = new[] { new { AttributeItemId = itemId, CustomDescription = customDescription, CustomDescriptionUpdated = customDescription != null, ValueCalculations = new[] { formula } } } });

    [Fact]
    public async Task SaveVariable_is_found_by_a_search_word_and_copied_for_each_partner()
    {
        await app.AddPartners("SV1", "SV2");

        var saved = await app.Post("/RuleConfiguration/SaveVariable", new { VariableId = "SumInsured", VariableDescription = "insured capital", ObritecContractTypes = new[] { 1 } });
        // The search matches regardless of case and word order, but every word must match:
        // "capital nothing" finds nothing.
        var found = (await app.Post("/RuleConfiguration/GetAttributes", new { SearchValue = "CAPITAL insured" })).GetProperty("data");
        var missed = (await app.Post("/RuleConfiguration/GetAttributes", new { SearchValue = "capital nothing" })).GetProperty("data");

        Assert.True(saved.GetProperty("success").GetBoolean());
        Assert.Equal("SumInsured", Assert.Single(found.EnumerateArray()).GetProperty("attributeId").GetString());
        // The answer shows attributeType 2 though the request sent no AttributeType.
        Assert.Equal(2, found[0].GetProperty("attributeType").GetInt32());
        Assert.Empty(missed.EnumerateArray());
        // Each partner added before the save has its own copy, found by its number.
        Assert.Equal("SV1", (await app.Attribute("SumInsured", "SV1")).GetProperty("networkPartnerNr").GetString());
        Assert.Equal("SV2", (await app.Attribute("SumInsured", "SV2")).GetProperty("networkPartnerNr").GetString());
    }

    [Fact]
    public async Task SaveVariable_refuses_an_id_of_the_wrong_format()
    {
        // The space and the exclamation mark break the id format; the answer still has a success
        // status and carries the error, and nothing is stored.
        var response = await app.Post("/RuleConfiguration/SaveVariable", new { VariableId = "Sum Insured!", ObritecContractTypes = new[] { 1 } });
        var found = await app.Post("/RuleConfiguration/GetAttributes", new { AttributeId = "Sum Insured!" });

        Assert.Equal("VARIABLE_ID_INVALID_FORMAT", Key(response));
        Assert.Empty(found.GetProperty("data").EnumerateArray());
    }

    [Fact]
    public async Task DeleteRule_removes_the_attribute_and_the_partner_copies()
    {
        await app.AddPartners("DR1");
        var itemId = await app.SaveAttribute("ToDelete");

        // An empty item id is refused; deleting by the global item id then also removes the DR1
        // copy.
        var refused = await app.Post("/RuleConfiguration/DeleteRule", new { RuleItemId = "" });
        await app.Post("/RuleConfiguration/DeleteRule", new { RuleItemId = itemId });

        Assert.Equal("VARIABLE_ITEM_ID_REQUIRED", Key(refused));
        Assert.Empty((await app.Post("/RuleConfiguration/GetAttributes", new { AttributeId = "ToDelete" })).GetProperty("data").EnumerateArray());
        Assert.Empty((await app.Post("/RuleConfiguration/GetAttributes", new { AttributeId = "ToDelete", NetworkPartnerNr = "DR1" })).GetProperty("data").EnumerateArray());
    }

    [Fact]
    public async Task CloneConfiguration_copies_a_partners_formulas_to_other_partners()
    {
        await app.AddPartners("CS", "CT");
        await app.SaveAttribute("Cloned");
        // The formula is written to the CS copy, addressed by that copy's item id, so CT's copy
        // has none until the clone.
        await app.Post("/RuleConfiguration/UpdateNwpAttributeFormula", new { Updates = new[] { new { AttributeItemId = await app.ItemId("Cloned", "CS"), ValueCalculations = new[] { new { ItemId = "own", TrueExpression = "7" } } } } });

        // NOPE is no stored partner, so the clone is refused with INVALID_NWP_NUMBER.
        var refused = await app.Post("/RuleConfiguration/CloneConfiguration", new { SourcePartnerNr = "NOPE", TargetPartnerNrList = new[] { "CT" }, CloneFormula = true });
        await app.Post("/RuleConfiguration/CloneConfiguration", new { SourcePartnerNr = "CS", TargetPartnerNrList = new[] { "CT" }, CloneFormula = true });

        Assert.Equal("INVALID_NWP_NUMBER", Key(refused));
        // After the clone, CT's copy holds exactly the CS formula "7".
        Assert.Equal(["7"], TrueExpressions(await app.Attribute("Cloned", "CT")));
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    public async Task CloneConfiguration_clones_each_part_alone(int part)
    {
        // Each row gets its own partners and attribute, so the three rows do not meet in the
        // shared database.
        string source = $"PS{part}", target = $"PT{part}", attribute = $"ClonePart{part}";
        await app.AddPartners(source, target);
        var itemId = await app.SaveAttribute(attribute);
        await app.Post("/RuleConfiguration/UpdateNwpAttributeFormula", new { Updates = new[] { new { AttributeItemId = await app.ItemId(attribute, source), ValueCalculations = new[] { new { ItemId = "own", TrueExpression = "7" } } } } });
        // The configuration addresses the source partner's copy by the global item id plus
        // NetworkPartnerNr, making it editable with contract type 3.
        await app.Post("/RuleConfiguration/UpdateAttributesConfiguration", new
        {
            NetworkPartnerNr = source,
            Configurations = new[] { new { AttributeItemId = itemId, IsEditable = true, ObritecContractTypes = new[] { 3 } } },
        });

        // Only one Clone flag is true in each row.
        await app.Post("/RuleConfiguration/CloneConfiguration", new { SourcePartnerNr = source, TargetPartnerNrList = new[] { target }, CloneFormula = part == 1, CloneEditableStatus = part == 2, CloneContractTypeConfiguration = part == 3 });
        var copy = await app.Attribute(attribute, target);

        // Traced per row: part 1 copies the formula (1, else 0, as the global has none), part 2
        // makes the copy editable, part 3 gives contract type 3; otherwise the copy keeps the
        // global type 1 from SaveAttribute.
        Assert.Equal(part == 1 ? 1 : 0, copy.GetProperty("valueCalculations").GetArrayLength());
        Assert.Equal(part == 2, copy.GetProperty("isEditable").GetBoolean());
        Assert.Equal(part == 3 ? 3 : 1, copy.GetProperty("obritecContractTypes")[0].GetInt32());
    }

    [Fact]
    public async Task UpdateAttributesConfiguration_sets_the_global_configuration_and_the_copies_that_use_it()
    {
        await app.AddPartners("UC1");
        var itemId = await app.SaveAttribute("Configured");

        // Without NetworkPartnerNr the configuration is the global one, and the loop below checks
        // it reached the UC1 copy too.
        await app.Post("/RuleConfiguration/UpdateAttributesConfiguration", new { Configurations = new[] { new { AttributeItemId = itemId, IsEditable = true, ObritecContractTypes = new[] { 1, 2 } } } });

        foreach (var attribute in new[] { await app.Attribute("Configured"), await app.Attribute("Configured", "UC1") })
        {
            Assert.True(attribute.GetProperty("isEditable").GetBoolean());
            Assert.Equal(2, attribute.GetProperty("obritecContractTypes").GetArrayLength());
        }
    }

    [Fact]
    public async Task UpdateAttributesConfiguration_reaches_a_partner_only_while_it_uses_the_global_configuration()
    {
        await app.AddPartners("GL1", "GL2");
        var itemId = await app.SaveAttribute("Editable");
        // Sends one configuration for the global attribute or, with a partner number, for that
        // partner's copy; useGlobal sets UseGlobalEditableConfigurations.
        Task<JsonElement> Configure(string? partner, bool useGlobal, bool editable) => app.Post("/RuleConfiguration/UpdateAttributesConfiguration", new
        {
            NetworkPartnerNr = partner,
            UseGlobalEditableConfigurations = useGlobal,
            UseGlobalContractTypeConfigurations = true,
            Configurations = new[] { new { AttributeItemId = itemId, IsEditable = editable, ObritecContractTypes = new[] { 1 } } },
        });
        async Task<bool> IsEditable(string partner) => (await app.Attribute("Editable", partner)).GetProperty("isEditable").GetBoolean();

        // GL2 first opts out of the global editable setting with its own true; the global then
        // turns true and back to false.
        await Configure("GL2", useGlobal: false, editable: true);
        await Configure(null, useGlobal: true, editable: true);
        await Configure(null, useGlobal: true, editable: false);
        // GL1 never opted out and follows the global false; GL2 keeps its own true.
        Assert.False(await IsEditable("GL1"));
        Assert.True(await IsEditable("GL2"));

        // Opting back in takes the global false over the editable true sent with it.
        await Configure("GL2", useGlobal: true, editable: true);
        Assert.False(await IsEditable("GL2"));
    }

    [Fact]
    public async Task UpdateAttributeFormula_stores_the_formulas_and_hands_them_to_the_partner_copies()
    {
        await app.AddPartners("UF1");
        var itemId = await app.SaveAttribute("Formulated");

        // The formula and custom description go to the global attribute, and the formula also
        // reaches the UF1 copy.
        await UpdateFormula(itemId, Formula("f1", "A > 1", "2", "3"), customDescription: "custom");

        var global = await app.Attribute("Formulated");
        Assert.Equal(["2"], TrueExpressions(global));
        Assert.Equal("custom", global.GetProperty("customDescription").GetString());
        Assert.Equal(["2"], TrueExpressions(await app.Attribute("Formulated", "UF1")));
    }

    [Fact]
    public async Task UpdateAttributeFormula_writes_a_change_log_only_when_the_formulas_change()
    {
        var itemId = await app.SaveAttribute("Logged");

        // SaveAttribute without formulas writes no log, so the first update gives the first log;
        // the second repeats the formula and changes only the description, adding none.
        await UpdateFormula(itemId, Formula("l1", null, "1"));
        await UpdateFormula(itemId, Formula("l1", null, "1"), customDescription: "only the description");
        Assert.Single(await ChangeLogs(itemId));

        // A changed true expression writes the second log.
        await UpdateFormula(itemId, Formula("l1", null, "2"));
        Assert.Equal(2, (await ChangeLogs(itemId)).Count);
    }

    [Fact]
    public async Task UpdateNwpAttributeFormula_adds_the_partners_own_formula_and_disables_a_global_one()
    {
        await app.AddPartners("NF1");
        var itemId = await app.SaveAttribute("PartnerFormula", Formula("g1", null, "1"));
        var copyItemId = await app.ItemId("PartnerFormula", "NF1");

        // g1 stays on the copy but is disabled for NF1, and own "5" is added after it.
        await app.Post("/RuleConfiguration/UpdateNwpAttributeFormula", new
        {
            Updates = new[] { new { AttributeItemId = copyItemId, ValueCalculations = new object[] { new { ItemId = "g1", Order = 0, IsEnabledForNwp = false }, new { ItemId = "own", Order = 1, TrueExpression = "5" } } } },
        });

        var formulas = (await app.Attribute("PartnerFormula", "NF1")).GetProperty("valueCalculations");
        // The copy lists the global formula first, marked global and disabled, then its own; the
        // global attribute keeps just "1".
        Assert.Equal(("1", false, true), (formulas[0].GetProperty("trueExpression").GetString(), formulas[0].GetProperty("isEnabledForNwp").GetBoolean(), formulas[0].GetProperty("isGlobal").GetBoolean()));
        Assert.Equal(("5", false), (formulas[1].GetProperty("trueExpression").GetString(), formulas[1].GetProperty("isGlobal").GetBoolean()));
        Assert.Equal(["1"], TrueExpressions(await app.Attribute("PartnerFormula")));
        // Two changes reached the copy, the global g1 handed down by SaveAttribute and this
        // update, and two logs are expected under its own item id.
        Assert.Equal(2, (await ChangeLogs(copyItemId)).Count);
    }

    [Fact]
    public async Task PropagateGlobalAttributeChangeToNwp_takes_the_new_global_formulas_and_keeps_the_partners_own()
    {
        await app.AddPartners("PG1");
        var itemId = await app.SaveAttribute("Propagated", Formula("g1", null, "1"));
        await app.Post("/RuleConfiguration/UpdateNwpAttributeFormula", new
        {
            Updates = new[] { new { AttributeItemId = await app.ItemId("Propagated", "PG1"), ValueCalculations = new object[] { new { ItemId = "g1", Order = 0, IsEnabledForNwp = false }, new { ItemId = "own", Order = 1, TrueExpression = "5" } } } },
        });
        // The global formula is changed in the database directly, past the routes, so the copy
        // still holds the old "1" until propagation.
        await app.Repository.UpdateOneAsync(Builders<RuleConfiguration>.Filter.Eq(x => x.ItemId, itemId),
            Builders<RuleConfiguration>.Update.Set(x => x.ValueCalculations, [new RuleFormula { ItemId = "g1", TrueExpression = "10" }]));

        // Propagation replaces the copy's global formula with "10" and keeps its own "5" after it;
        // g1 stays disabled for PG1 across the change.
        await app.Post("/RuleConfiguration/PropagateGlobalAttributeChangeToNwp", new { AttributeItemIds = new[] { itemId } });

        var copy = await app.Attribute("Propagated", "PG1");
        Assert.Equal(["10", "5"], TrueExpressions(copy));
        Assert.False(copy.GetProperty("valueCalculations")[0].GetProperty("isEnabledForNwp").GetBoolean());
    }

    [Fact]
    public async Task GenerateAttributeSearchField_writes_the_search_keywords_of_an_attribute()
    {
        var itemId = await app.SaveAttribute("Searchable", Formula("s1", "Age > 18", "Adult_Rate"));
        // Blanking SearchKeywords in the database makes the route rebuild them from nothing.
        await app.Repository.UpdateOneAsync(Builders<RuleConfiguration>.Filter.Eq(x => x.ItemId, itemId), Builders<RuleConfiguration>.Update.Set(x => x.SearchKeywords, ""));

        await app.Post("/RuleConfiguration/GenerateAttributeSearchField", new { AttrItemIds = new[] { itemId } });

        var stored = await app.Repository.GetItemAsync<RuleConfiguration>(x => x.ItemId == itemId);
        // Expected: attribute id, description, the condition, the true expression with its
        // underscore dropped (Adult_Rate becomes AdultRate), then ", Pooled".
        Assert.Equal("Searchable Searchable description Age > 18,AdultRate, Pooled", stored.SearchKeywords);
    }

    [Fact]
    public async Task GetAttributes_pages_with_clamped_page_number_and_size()
    {
        // Five attributes share the description pagedset, which the searches below use to find
        // only them.
        foreach (var n in Enumerable.Range(1, 5))
            await app.Post("/RuleConfiguration/SaveVariable", new { VariableId = $"Paged{n}", VariableDescription = "pagedset", ObritecContractTypes = new[] { 1 } });

        var page = await app.Post("/RuleConfiguration/GetAttributes", new { SearchValue = "pagedset", PageNumber = 2, PageSize = 2 });
        var clamped = await app.Post("/RuleConfiguration/GetAttributes", new { SearchValue = "pagedset", PageNumber = -3, PageSize = 5000 });
        var smallest = await app.Post("/RuleConfiguration/GetAttributes", new { SearchValue = "pagedset", PageSize = 0 });

        // Results run newest first, so page 2 of size 2 holds Paged3 and Paged2; 5 items make 3
        // pages, and this page spans positions 3 to 4.
        Assert.Equal(["Paged3", "Paged2"], page.GetProperty("data").EnumerateArray().Select(x => x.GetProperty("attributeId").GetString()));
        Assert.Equal((5, 3, 3, 4), (page.GetProperty("totalCount").GetInt32(), page.GetProperty("totalPage").GetInt32(), page.GetProperty("from").GetInt32(), page.GetProperty("to").GetInt32()));
        // Page number -3 is raised to 1 and size 5000 lowered to 1000, so all 5 items fit; a size
        // of 0 also becomes 1000.
        Assert.Equal((1, 1000, 5, 5), (clamped.GetProperty("pageNumber").GetInt32(), clamped.GetProperty("pageSize").GetInt32(), clamped.GetProperty("data").GetArrayLength(), clamped.GetProperty("to").GetInt32()));
        Assert.Equal(1000, smallest.GetProperty("pageSize").GetInt32());
    }

    [Fact]
    public async Task GetOrganizations_filters_partners_by_name_and_number()
    {
        await app.AddPartners("ORG1", "ORG2");

        // "broker org2" matches "Broker ORG2" only, since every word must match regardless of
        // case.
        var byName = await app.Post("/RuleConfiguration/GetOrganizations", new { SearchValue = "broker org2" });
        var byNumber = await app.Post("/RuleConfiguration/GetOrganizations", new { NetworkPartnerIds = new[] { "ORG1", "ORG2" } });

        Assert.Equal("ORG2", Assert.Single(byName.GetProperty("data").EnumerateArray()).GetProperty("networkPartnerNr").GetString());
        // By number the newer partner comes first: AddPartners gave ORG2 the later create date.
        Assert.Equal(["ORG2", "ORG1"], byNumber.GetProperty("data").EnumerateArray().Select(x => x.GetProperty("networkPartnerNr").GetString()));
    }

    [Fact]
    public async Task GetOrganizationInfo_answers_the_partner_with_that_number()
    {
        await app.AddPartners("INFO1");

        var info = await app.Post("/RuleConfiguration/GetOrganizationInfo", new { NetworkPartnerId = "INFO1" });

        // AddPartners names each partner "Broker " plus its number.
        Assert.Equal("Broker INFO1", info.GetProperty("data").GetProperty("name").GetString());
    }

    [Fact]
    public async Task GetRuleChangeLogs_answers_the_old_and_new_formulas_of_a_change()
    {
        var itemId = await app.SaveAttribute("ChangeLogged", Formula("c1", null, "1"));

        // Saving with a formula gives exactly one log: the save itself writes none and the formula
        // update writes one.
        var log = Assert.Single(await ChangeLogs(itemId));

        Assert.Equal("ChangeLogged", log.GetProperty("attributeId").GetString());
        // The old value holds no formulas and the new one the saved "1".
        Assert.Empty(log.GetProperty("oldValue").GetProperty("valueCalculations").EnumerateArray());
        Assert.Equal(["1"], TrueExpressions(log.GetProperty("newValue")));
    }

    [Fact]
    public async Task GetRuleChangeHistoryWithTime_lists_the_formulas_of_each_change_newest_first()
    {
        var itemId = await app.SaveAttribute("History", Formula("h1", null, "1"));
        await UpdateFormula(itemId, Formula("h1", null, "2"));

        var history = (await app.Post("/RuleConfiguration/GetRuleChangeHistoryWithTime", new { RuleItemId = itemId })).GetProperty("data");

        // Each history entry lists its formulas under rules with ifTrueExpression; the later
        // change "2" comes before "1".
        Assert.Equal(["2", "1"], history.EnumerateArray().Select(x => x.GetProperty("rules")[0].GetProperty("ifTrueExpression").GetString()));
    }
}
