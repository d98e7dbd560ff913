/*
 * Runs the rule schema endpoints over HTTP against the shared App fixture, with FakeApi serving
 * the OpenAPI documents and recording each outbound call the backend makes. Insert registers a
 * document and finds its new itemId through the schema list, which the other helpers and most
 * tests depend on. Because both fixtures are shared across the class, schemas from earlier tests
 * stay stored, so names are made unique where a lookup by name or a single recorded call must not
 * be ambiguous.
 */
using System.Text.Json;

namespace Backend.Tests;

public class RuleSchemaTests(App app, FakeApi api) : IClassFixture<App>, IClassFixture<FakeApi>
{
    private async Task<string> Insert(string schemaName, string document)
    {
        // The schema id is not in the insert response, so the helper looks it up by name
        // afterwards; the name must be unique, or First picks whichever match the list puts first.
        await app.Post("/RuleSchema/InsertNewSchema", new { SchemaName = schemaName, DocumentUrl = api.Url + document });
        return (await Schemas()).First(x => x.GetProperty("schemaName").GetString() == schemaName).GetProperty("itemId").GetString()!;
    }

    private async Task<List<JsonElement>> Schemas() =>
        (await app.Post("/RuleSchema/GetSchemaList", new { })).GetProperty("data").EnumerateArray().Select(x => x.GetProperty("schema")).ToList();

    private async Task<JsonElement> Details(string schemaItemId) =>
        (await app.Post("/RuleSchema/GetSchemaDetails", new { SchemaItemId = schemaItemId })).GetProperty("data");

    private static List<string?> OperationIds(JsonElement details) =>
        details.GetProperty("endpoints").EnumerateArray().Select(x => x.GetProperty("operationId").GetString()).ToList();

    private async Task<FakeApi.Call> CallQuote(string parameters)
    {
        // The Guid makes the name unique because every caller of this helper inserts the same
        // document.
        await Insert("Quotes " + Guid.NewGuid(), "/quotes.json");
        // Clearing after the insert means Assert.Single sees only the call made by CallEndpoint.
        api.Calls.Clear();
        // A raw StringContent splices the parameters text verbatim, so a test can choose how the
        // body value is encoded as JSON.
        await app.Post("/RuleSchema/CallEndpoint", new StringContent("""{"operationId":"createQuote","parameters":""" + parameters + "}"));
        return Assert.Single(api.Calls);
    }

    [Fact]
    public async Task InsertNewSchema_stores_a_document_without_security_schemes()
    {
        // No SchemaName is sent, and the lookup below expects the name "Plain" and version "2.0"
        // to come from the document itself.
        var response = await app.Post("/RuleSchema/InsertNewSchema", new { DocumentUrl = api.Url + "/plain.json" });

        Assert.True(response.GetProperty("success").GetBoolean(), response.ToString());
        var schema = (await Schemas()).First(x => x.GetProperty("schemaName").GetString() == "Plain");
        Assert.Equal("2.0", schema.GetProperty("schemaCustomVersion").GetString());
        Assert.Equal(["getPlain"], OperationIds(await Details(schema.GetProperty("itemId").GetString()!)));
    }

    [Theory]
    [InlineData("/RuleSchema/InsertNewSchema")]
    [InlineData("/RuleSchema/UpdateExistingSchema")]
    [InlineData("/RuleSchema/ProcessApiSpecDoc")]
    public async Task Documents_are_fetched_only_from_the_allowed_hosts(string route)
    {
        var itemId = await Insert("Kept " + Guid.NewGuid(), "/plain.json");

        // The URL reaches the same fake server, but through localhost instead of api.Url, so only
        // the host decides the rejection. The payload carries both SchemaItemId and DocumentUrl so
        // it serves all three routes.
        var response = await app.Post(route, new { SchemaItemId = itemId, DocumentUrl = $"http://localhost:{api.Port}/quotes.json" });

        Assert.Equal("DOCUMENT_URL_NOT_ALLOWED", response.GetProperty("errorMessages")[0].GetProperty("key").GetString());
        // The stored schema still lists only its original operation, so a rejected update leaves
        // it unchanged.
        Assert.Equal(["getPlain"], OperationIds(await Details(itemId)));
    }

    [Fact]
    public async Task GetSchemaList_lists_the_newest_schema_first()
    {
        await Insert("Listed first", "/plain.json");
        await Insert("Listed second", "/plain.json");

        var names = (await Schemas()).Select(x => x.GetProperty("schemaName").GetString()).ToList();

        Assert.True(names.IndexOf("Listed second") < names.IndexOf("Listed first"));
    }

    [Fact]
    public async Task GetSchemaDetails_reads_endpoints_parameters_content_type_security_and_fields_from_the_document()
    {
        var details = await Details(await Insert("Details", "/quotes.json"));

        var endpoints = details.GetProperty("endpoints").EnumerateArray().ToDictionary(x => x.GetProperty("operationId").GetString()!);
        var create = endpoints["createQuote"];
        // The expected order is query, cookie, path, then header, and each parameter keeps the
        // location given by its "in" value.
        Assert.Equal(["lang:query", "session:cookie", "quoteId:path", "X-Tenant:header"],
            create.GetProperty("parameters").EnumerateArray().Select(x => x.GetProperty("name").GetString() + ":" + x.GetProperty("in").GetString()));
        Assert.Equal("application/json", create.GetProperty("requestBody").GetProperty("contentType").GetString());
        Assert.Equal(api.Url, create.GetProperty("baseUrl").GetString());
        // Only the first security requirement is checked: an API key named X-Api-Key sent in a
        // header.
        Assert.Equal(("X-Api-Key", "apikey", "header"), (create.GetProperty("securityRequirements")[0].GetProperty("name").GetString(),
            create.GetProperty("securityRequirements")[0].GetProperty("type").GetString(), create.GetProperty("securityRequirements")[0].GetProperty("in").GetString()));
        Assert.Contains("get__quotes_quoteId", endpoints.Keys);
        Assert.Equal(["Quote: premium holder", "Person: name"], details.GetProperty("schemaDocuments").EnumerateArray()
            .Select(x => x.GetProperty("schemaName").GetString() + ": " + string.Join(" ", x.GetProperty("fields").EnumerateArray().Select(f => f.GetProperty("fieldName").GetString()))));
    }

    [Fact]
    public async Task UpdateExistingSchema_replaces_the_endpoints_with_those_of_the_new_document()
    {
        var itemId = await Insert("To update", "/plain.json");

        await app.Post("/RuleSchema/UpdateExistingSchema", new { SchemaItemId = itemId, DocumentUrl = api.Url + "/quotes.json" });

        var details = await Details(itemId);
        // The name now comes from the new document, not from the "To update" name it was inserted
        // under.
        Assert.Equal("Quotes", details.GetProperty("schema").GetProperty("schemaName").GetString());
        Assert.Equal(["createQuote", "get__quotes_quoteId", "failing"], OperationIds(details));
    }

    [Fact]
    public async Task DeleteSchema_removes_the_schema_and_its_endpoints()
    {
        var itemId = await Insert("To delete", "/quotes.json");

        await app.Post("/RuleSchema/DeleteSchema", new { SchemaItemId = itemId });

        // Details for a deleted id still answer, with a null schema and an empty endpoint list.
        var details = await Details(itemId);
        Assert.Equal(JsonValueKind.Null, details.GetProperty("schema").ValueKind);
        Assert.Empty(details.GetProperty("endpoints").EnumerateArray());
    }

    [Theory]
    [InlineData("""{"body":{"premium":12.5}}""")]
    [InlineData("""{"body":"{\"premium\":12.5}"}""")]
    public async Task CallEndpoint_sends_the_body_as_json(string body)
    {
        // body[1..] drops the leading brace so the body entry joins this object, giving
        // {"quoteId":"q 1","lang":"de","body":...}; the space in "q 1" is expected to be
        // percent-encoded in the path.
        var call = await CallQuote("""{"quoteId":"q 1","lang":"de",""" + body[1..]);

        Assert.Equal(("POST", "/quotes/q%201?lang=de"), (call.Method, call.PathAndQuery));
        Assert.Equal("""{"premium":12.5}""", call.Body);
    }

    [Fact]
    public async Task CallEndpoint_sends_header_cookie_and_api_key_parameters()
    {
        var call = await CallQuote("""{"quoteId":"q2","lang":"en","X-Tenant":"north","session":"s-42","X-Api-Key":"secret"}""");

        Assert.Equal(("north", "secret"), (call.Headers["X-Tenant"], call.Headers["X-Api-Key"]));
        // The cookie parameter is checked as "name=value" text within the recorded cookies.
        Assert.Contains("session=s-42", call.Cookies);
    }

    [Theory]
    [InlineData("createQuote", """{"quoteId":"q3"}""", "Required query parameter 'lang' is missing.")]
    [InlineData("noSuchOperation", "{}", "Endpoint with operation ID 'noSuchOperation' not found.")]
    [InlineData("failing", "{}", "API call failed with status code InternalServerError")]
    public async Task CallEndpoint_fails_for_a_missing_parameter_an_unknown_operation_and_a_failed_call(string operationId, string parameters, string message)
    {
        // Each case inserts its own copy of the quotes document so that createQuote and failing
        // exist.
        await Insert("Errors " + Guid.NewGuid(), "/quotes.json");

        // Uses the $$ raw form so the single braces of the JSON stay literal while {{operationId}}
        // is interpolated.
        var failure = await app.PostFailing("/RuleSchema/CallEndpoint", new StringContent($$"""{"operationId":"{{operationId}}","parameters":""" + parameters + "}"));

        Assert.Contains(message, failure);
    }

    [Fact]
    public async Task GetApiCallLogs_lists_each_call_with_its_parameters_but_not_their_secrets()
    {
        await CallQuote("""{"quoteId":"logged","lang":"fr","X-Api-Key":"secret"}""");

        // The log entry is found by the unique "logged" quoteId, because other tests also call
        // createQuote on the shared app.
        var log = (await app.Post("/RuleSchema/GetApiCallLogs", new { })).GetProperty("data").EnumerateArray()
            .First(x => x.GetProperty("parameters").GetString()!.Contains("logged"));

        // openRationId is the property that holds the operation id in the log entry.
        Assert.Equal("createQuote", log.GetProperty("openRationId").GetString());
        // Only the X-Api-Key value is masked; the order and values of the other parameters stay as
        // sent.
        Assert.Equal("""{"quoteId":"logged","lang":"fr","X-Api-Key":"***"}""", log.GetProperty("parameters").GetString());
    }
}
