/*
 * Runs the web program in memory through WebApplicationFactory and gives tests helpers that post
 * JSON to its routes and read or seed its database. Test classes take it as a class fixture, so
 * all tests of a class share its database and must keep their ids apart. SaveAttribute, Attribute
 * and ItemId build on Post.
 */
using System.Net.Http.Json;
using System.Text.Json;
using AdvanceRule.Core.Contracts;
using AdvanceRule.Entities;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace Backend.Tests;

/// <summary>The program as it starts, on a database of its own for each test class.</summary>
public sealed class App : IDisposable
{
    /// <summary>
    /// The ":0" key sets the first element of the AllowedDocumentHosts list, which admits documents
    /// from FakeApi on 127.0.0.1.
    /// </summary>
    private readonly WebApplicationFactory<Program> _factory = new WebApplicationFactory<Program>()
        .WithWebHostBuilder(host => host
            .UseSetting("DatabaseName", "test_" + Guid.NewGuid().ToString("N"))
            .UseSetting("AllowedDocumentHosts:0", "127.0.0.1"));

    public IAdvanceRuleMongoRepository Repository => _factory.Services.GetRequiredService<IAdvanceRuleMongoRepository>();

    /// <summary>
    /// Each call resolves from a new scope, so scoped services come fresh per call.
    /// </summary>
    public T Service<T>() where T : notnull => _factory.Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    public async Task<JsonElement> Post(string route, object? body = null)
    {
        var response = await Send(route, body);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, text);
        // An empty body gives a default JsonElement; Clone keeps the element valid apart from the
        // parsed document.
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>Posts a call that must fail, and answers what the failure says.</summary>
    public async Task<string> PostFailing(string route, object? body = null)
    {
        var response = await Send(route, body);
        // Anything but exactly 500, a 400 answer included, fails the test.
        Assert.Equal(500, (int)response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Each partner's create date is one minute after the one before it, so "ORG1", "ORG2" get
    /// increasing dates and sort by date deterministically.
    /// </summary>
    public Task AddPartners(params string[] numbers) => Repository.InsertManyAsync(numbers
        .Select((nr, i) => new NetworkPartner { NetworkPartnerNr = nr, Name = "Broker " + nr, CreateDate = DateTime.UtcNow.AddMinutes(i) })
        .ToList());

    /// <summary>Saves a global attribute through the routes, gives it these formulas, and answers its item id.</summary>
    public async Task<string> SaveAttribute(string attributeId, params object[] formulas)
    {
        await Post("/RuleConfiguration/SaveVariable", new { VariableId = attributeId, VariableDescription = attributeId + " description", ObritecContractTypes = new[] { 1 } });
        // The item id is read back through GetAttributes, since the SaveVariable answer is not
        // used.
        var itemId = await ItemId(attributeId);
        // Without formulas no formula update is posted and the attribute keeps none.
        if (formulas.Length > 0)
            await Post("/RuleConfiguration/UpdateAttributeFormula", new { Updates = new[] { new { AttributeItemId = itemId, ValueCalculations = formulas } } });
        return itemId;
    }

    public static object Formula(string itemId, string? condition, string? whenTrue, string? whenFalse = null, int order = 0) =>
        new { ItemId = itemId, Order = order, ValidationType = 2, ConditionExpression = condition, TrueExpression = whenTrue, FalseExpression = whenFalse };

    /// <summary>The attribute as GetAttributes answers it: the global one, or a network partner's copy.</summary>
    public async Task<JsonElement> Attribute(string attributeId, string? partnerNr = null) =>
        (await Post("/RuleConfiguration/GetAttributes", new { AttributeId = attributeId, NetworkPartnerNr = partnerNr })).GetProperty("data")[0];

    public async Task<string> ItemId(string attributeId, string? partnerNr = null) =>
        (await Attribute(attributeId, partnerNr)).GetProperty("itemId").GetString()!;

    /// <summary>
    /// HttpContent goes out as given, null as no content, anything else as JSON; a new client is
    /// made for each call.
    /// </summary>
    private Task<HttpResponseMessage> Send(string route, object? body) =>
        _factory.CreateClient().PostAsync(route, body as HttpContent ?? (body is null ? null : JsonContent.Create(body)));

    public void Dispose() => _factory.Dispose();
}
