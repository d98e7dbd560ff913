/*
 * Takes a free loopback port in the constructor, starts an HttpListener on it and leaves Serve
 * running in the background, one request at a time. Each document holds a {PORT} placeholder that
 * Serve fills in at request time, so its server URL points back at this listener. Serve adds to
 * Calls under a lock because it runs apart from the test code.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Backend.Tests;

/// <summary>An API on 127.0.0.1 that serves OpenAPI documents, answers every other call with 200 and records it; "/fail" answers 500.</summary>
public sealed class FakeApi : IDisposable
{
    private readonly HttpListener _listener = new();
    public int Port { get; }
    public string Url => $"http://127.0.0.1:{Port}";
    /// <summary>
    /// Keyed by absolute path; a path found here is served as a document and not recorded as a
    /// call.
    /// </summary>
    public Dictionary<string, string> Documents { get; } = new() { ["/quotes.json"] = Quotes, ["/plain.json"] = Plain, ["/plain.yaml"] = PlainYaml };
    public List<Call> Calls { get; } = [];

    /// <summary>
    /// Cookies is the raw Cookie header, or empty when there is none.
    /// </summary>
    public record Call(string Method, string PathAndQuery, WebHeaderCollection Headers, string Cookies, string Body);

    public FakeApi()
    {
        // Binding port 0 lets the system pick a free port; the probe is stopped so that
        // HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // HttpListener prefixes must end with a slash.
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        // Serve's task is discarded; the loop runs until Dispose closes the listener.
        _ = Serve();
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            var request = context.Request;
            var path = request.Url!.AbsolutePath;
            string answer;
            // Matching on AbsolutePath means a query string does not stop a document from being
            // served.
            if (Documents.TryGetValue(path, out var document))
            {
                // Replace is case-sensitive: in Quotes the server URL keeps its {port} variable
                // and only that variable's default {PORT} becomes the number, e.g. 5123.
                answer = document.Replace("{PORT}", Port.ToString());
            }
            else
            {
                // Only recorded calls have their body read.
                var body = await new StreamReader(request.InputStream).ReadToEndAsync();
                lock (Calls) Calls.Add(new Call(request.HttpMethod, request.Url.PathAndQuery, (WebHeaderCollection)request.Headers, request.Headers["Cookie"] ?? "", body));
                // Documents skip this branch, so they are neither recorded nor given an explicit
                // status.
                context.Response.StatusCode = path == "/fail" ? 500 : 200;
                answer = path == "/fail" ? "{\"error\":\"broken\"}" : "{\"quoted\":true}";
            }
            var bytes = Encoding.UTF8.GetBytes(answer);
            // Every answer is labelled JSON, the YAML document included.
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            // Close ends the response so the client receives it in full.
            context.Response.Close();
        }
    }

    /// <summary>Parameters from the operation and its path item (with schemas by reference), two content types, a generated
    /// operation id, an API key, a server variable, and schema fields of several types.</summary>
    public const string Quotes = """
        {
          "openapi": "3.0.1",
          "info": { "title": "Quotes", "version": "1.0" },
          "servers": [ { "url": "http://127.0.0.1:{port}", "variables": { "port": { "default": "{PORT}" } } } ],
          "paths": {
            "/quotes/{quoteId}": {
              "parameters": [
                { "name": "quoteId", "in": "path", "required": true, "schema": { "$ref": "#/components/schemas/Code" } },
                { "name": "X-Tenant", "in": "header", "schema": { "type": "string" } }
              ],
              "post": {
                "operationId": "createQuote",
                "security": [ { "X-Api-Key": [] } ],
                "parameters": [
                  { "name": "lang", "in": "query", "required": true, "schema": { "$ref": "#/components/schemas/Code" } },
                  { "name": "session", "in": "cookie", "schema": { "type": "string" } }
                ],
                "requestBody": { "content": {
                  "text/plain": { "schema": { "type": "string" } },
                  "application/json": { "schema": { "$ref": "#/components/schemas/Quote" } } } },
                "responses": { "200": { "description": "ok" } }
              },
              "get": { "responses": { "200": { "description": "ok" } } }
            },
            "/fail": { "get": { "operationId": "failing", "responses": { "200": { "description": "ok" } } } }
          },
          "components": {
            "securitySchemes": { "X-Api-Key": { "type": "apiKey", "in": "header", "name": "X-Api-Key" } },
            "schemas": {
              "Quote": { "type": "object", "properties": {
                "premium": { "type": "number" }, "holder": { "type": "string" },
                "items": { "type": "array", "items": { "type": "string" } },
                "owner": { "$ref": "#/components/schemas/Person" } } },
              "Person": { "type": "object", "properties": { "name": { "type": "string" } } },
              "Code": { "type": "string" }
            }
          }
        }
        """;

    /// <summary>A document with no components.</summary>
    public const string Plain = """
        {
          "openapi": "3.0.1",
          "info": { "title": "Plain", "version": "2.0" },
          "servers": [ { "url": "http://127.0.0.1:{PORT}" } ],
          "paths": { "/plain": { "get": { "operationId": "getPlain", "responses": { "200": { "description": "ok" } } } } }
        }
        """;

    /// <summary>The plain document written in YAML.</summary>
    public const string PlainYaml = """
        openapi: 3.0.1
        info: { title: Plain, version: "2.0" }
        paths: { /plain: { get: { operationId: getPlain, responses: { "200": { description: ok } } } } }
        """;

    public void Dispose() => _listener.Close();
}
