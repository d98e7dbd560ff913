/*
 * Tests rule set create, list, update and delete over HTTP against a shared App. Rule sets are
 * written through /RuleSet routes but read back through /RuleConfiguration/GetRuleSetList, and
 * RuleSet looks them up by name. Schemas that a set refers to are written straight to
 * app.Repository, so no OpenAPI document is needed. Names differ across tests because the
 * fixture's data persists between them.
 */
using System.Text.Json;
using AdvanceRule.Entities.OpenApi;

namespace Backend.Tests;

public class RuleSetTests(App app) : IClassFixture<App>
{
    private async Task<List<JsonElement>> RuleSets() =>
        (await app.Post("/RuleConfiguration/GetRuleSetList", new { })).GetProperty("data").EnumerateArray().ToList();

    /// <summary>
    /// The cast to JsonElement? makes FirstOrDefault return null when no set has that name, rather
    /// than a default JsonElement.
    /// </summary>
    private async Task<JsonElement?> RuleSet(string name) => (await RuleSets()).Where(x => x.GetProperty("name").GetString() == name).Cast<JsonElement?>().FirstOrDefault();

    private async Task<string> StoredSchemaId()
    {
        // The repository insert skips any document fetch; the ItemId is read from the same
        // instance after the insert.
        var schema = new RuleApiSchema { SchemaName = "Stored" };
        await app.Repository.InsertOneAsync(schema);
        return schema.ItemId;
    }

    [Fact]
    public async Task CreateRuleSet_stores_a_named_set_of_known_schemas()
    {
        var schemaId = await StoredSchemaId();

        var created = await app.Post("/RuleSet/CreateRuleSet", new { Name = "Motor", Description = "motor rules", SchemaItemIds = new[] { schemaId } });
        // "missing" matches no stored schema, so the whole request is rejected; the Null check on
        // "Broken" below shows nothing was stored.
        var unknownSchema = await app.Post("/RuleSet/CreateRuleSet", new { Name = "Broken", SchemaItemIds = new[] { schemaId, "missing" } });
        // A name of only whitespace fails the same check as no name at all.
        var unnamed = await app.Post("/RuleSet/CreateRuleSet", new { Name = " " });

        Assert.True(created.GetProperty("success").GetBoolean());
        Assert.Equal(schemaId, (await RuleSet("Motor"))!.Value.GetProperty("schemaItemIds")[0].GetString());
        Assert.Equal("CONTAINS_INVALID_SCHEMA_IDS", unknownSchema.GetProperty("errorMessages")[0].GetProperty("key").GetString());
        Assert.Equal("NAME_REQUIRED", unnamed.GetProperty("errorMessages")[0].GetProperty("key").GetString());
        Assert.Null(await RuleSet("Broken"));
    }

    [Fact]
    public async Task GetRuleSetList_lists_the_stored_sets_a_page_at_a_time()
    {
        await app.Post("/RuleSet/CreateRuleSet", new { Name = "Listed", Description = "listed rules" });

        var page = await app.Post("/RuleConfiguration/GetRuleSetList", new { PageSize = 1 });

        Assert.Equal("listed rules", (await RuleSet("Listed"))!.Value.GetProperty("description").GetString());
        Assert.Equal(1, page.GetProperty("data").GetArrayLength());
        // With one item per page, the page count equals the item count, e.g. 5 sets give 5 pages.
        Assert.Equal(page.GetProperty("totalCount").GetInt32(), page.GetProperty("totalPage").GetInt32());
    }

    [Fact]
    public async Task UpdateRuleSet_changes_the_set_and_keeps_what_it_leaves_out()
    {
        var schemaId = await StoredSchemaId();
        await app.Post("/RuleSet/CreateRuleSet", new { Name = "Property", SchemaItemIds = new[] { schemaId } });
        var itemId = (await RuleSet("Property"))!.Value.GetProperty("itemId").GetString();

        // SchemaItemIds is left out, so the assertions below expect the stored schema id to
        // remain.
        await app.Post("/RuleSet/UpdateRuleSet", new { RuleSetItemId = itemId, Name = "Household", Description = "renamed" });
        // An id that matches no set yields INVALID_UPDATE_ID, not a new set.
        var unknown = await app.Post("/RuleSet/UpdateRuleSet", new { RuleSetItemId = "missing", Name = "Nothing" });

        var updated = (await RuleSet("Household"))!.Value;
        Assert.Equal("renamed", updated.GetProperty("description").GetString());
        Assert.Equal(schemaId, updated.GetProperty("schemaItemIds")[0].GetString());
        Assert.Equal("INVALID_UPDATE_ID", unknown.GetProperty("errorMessages")[0].GetProperty("key").GetString());
    }

    [Fact]
    public async Task DeleteRuleSet_removes_the_set()
    {
        await app.Post("/RuleSet/CreateRuleSet", new { Name = "Temporary" });

        await app.Post("/RuleSet/DeleteRuleSet", new { RuleSetItemId = (await RuleSet("Temporary"))!.Value.GetProperty("itemId").GetString() });

        Assert.Null(await RuleSet("Temporary"));
    }
}
