/*
 * Drives the API-spec routes end to end: each test posts the URL of a document that FakeApi
 * serves, then reads the stored RuleApiSchemaEndpoint and RuleApiSchemaModel items straight from
 * the repository. The three tests share one App and therefore one database.
 */
using AdvanceRule.Entities.OpenApi;
using MongoDB.Driver;

namespace Backend.Tests;

/// <summary>Processing a document replaces every stored endpoint, so these run on a database of their own.</summary>
public class ApiSpecTests(App app, FakeApi api) : IClassFixture<App>, IClassFixture<FakeApi>
{
    /// <summary>
    /// Filter.Empty matches every document, so this reads all endpoints stored in this class's
    /// database.
    /// </summary>
    private Task<List<RuleApiSchemaEndpoint>> Endpoints() => app.Repository.GetItemsAsync(Builders<RuleApiSchemaEndpoint>.Filter.Empty);

    [Fact]
    public async Task ProcessApiSpecDoc_stores_the_endpoints_of_a_document_without_components()
    {
        var response = await app.Post("/RuleSchema/ProcessApiSpecDoc", new { DocumentUrl = api.Url + "/plain.json" });

        Assert.True(response.GetProperty("success").GetBoolean());
        // Assert.Single holds even when another test here stored the quotes document first.
        var endpoint = Assert.Single(await Endpoints());
        // BaseUrl equals the fake's address because FakeApi writes its port into the document's
        // server URL.
        Assert.Equal(("getPlain", api.Url), (endpoint.OperationId, endpoint.BaseUrl));
    }

    [Fact]
    public async Task ProcessApiSpecDoc_keeps_the_stored_models_when_the_document_fails_to_read_as_json()
    {
        await app.Post("/RuleSchema/ProcessApiSpecDoc", new { DocumentUrl = api.Url + "/quotes.json" });

        // The YAML document is expected to fail as JSON and the route to answer 500; the models
        // stored from quotes.json must stay.
        await app.PostFailing("/RuleSchema/ProcessApiSpecDoc", new { DocumentUrl = api.Url + "/plain.yaml" });

        // The expected order is the order of components.schemas in the Quotes document.
        Assert.Equal(["Quote", "Person", "Code"], (await app.Repository.GetItemsAsync(Builders<RuleApiSchemaModel>.Filter.Empty)).Select(x => x.SchemaName));
    }

    [Fact]
    public async Task ClearApiSpec_removes_the_stored_endpoints_and_models()
    {
        await app.Post("/RuleSchema/ProcessApiSpecDoc", new { DocumentUrl = api.Url + "/quotes.json" });
        Assert.NotEmpty(await Endpoints());

        await app.Post("/RuleSchema/ClearApiSpec");

        Assert.Empty(await Endpoints());
        Assert.Empty(await app.Repository.GetItemsAsync(Builders<RuleApiSchemaModel>.Filter.Empty));
    }
}
