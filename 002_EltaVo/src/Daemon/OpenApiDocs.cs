/*
 * Serves a hand-built OpenAPI 3.0.3 description of the node's REST endpoints as JSON, along with
 * an HTML page that renders it using Swagger UI. The spec is assembled from anonymous objects and
 * dictionaries, then serialized with SpecNamingPolicy. That policy lets members whose real names
 * are a C# keyword or a number come out correctly. Both methods write the whole body with an exact
 * length and then close the response.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.Json;

namespace EltaVo.Daemon
{
    public static class OpenApiDocs
    {
        public static void ServeOpenApiSpec(HttpListenerResponse response)
        {
            string version = "3.0.3";
            // This is the API's own version, separate from the OpenAPI version set above.
            var info = new { title = "TELROVEL-GSM REST API & Automation Gateway", version = "1.0.0", description = "Comprehensive control plane for starting, stopping, restarting, inspecting, and monitoring dedicated game servers hosted on TELROVEL-GSM nodes." };
            var servers = new[] { new { url = "/", description = "Current TELROVEL-GSM Node" } };

            // A dictionary is used for securitySchemes so that the scheme names are emitted
            // exactly as the given keys.
            var components = new
            {
                securitySchemes = new Dictionary<string, object>
                {
                    { "ApiKeyAuth", new { type = "apiKey", in_ = "header", name = "X-Api-Key", description = "Provide your local TELROVEL-GSM API Key (APIs page in the desktop app)." } },
                    { "BearerAuth", new { type = "http", scheme = "bearer", description = "The local TELROVEL-GSM API Key sent as a Bearer value (for MCP clients)." } }
                }
            };

            // Two separate requirement objects mean that either scheme on its own satisfies the
            // spec. Each empty array lists no scopes, which is what apiKey and http bearer schemes
            // take.
            var security = new object[] { new Dictionary<string, string[]> { { "ApiKeyAuth", Array.Empty<string>() } }, new Dictionary<string, string[]> { { "BearerAuth", Array.Empty<string>() } } };

            // The paths are dictionary keys because they contain slashes and braces. Each {id}
            // path declares the same string path parameter, and every operation lists only a 200
            // response.
            var paths = new Dictionary<string, object>
            {
                ["/api/v1/servers"] = new { get = new { summary = "List all managed game servers", description = "Returns real-time status, process IDs, ports, and connected player counts for every game server on this node.", responses = new { _200 = new { description = "List of servers" } } } },
                ["/api/v1/servers/{id}"] = new { get = new { summary = "Get detailed server telemetry", parameters = new[] { new { name = "id", in_ = "path", required = true, schema = new { type = "string" }, description = "Server ID" } }, responses = new { _200 = new { description = "Server details" } } } },
                ["/api/v1/servers/{id}/start"] = new { post = new { summary = "Start a game server", description = "Hooks the game server under TELROVEL-GSM management with crash watchdog, update validation, and live telemetry.", parameters = new[] { new { name = "id", in_ = "path", required = true, schema = new { type = "string" }, description = "Server ID" } }, responses = new { _200 = new { description = "Operation result" } } } },
                ["/api/v1/servers/{id}/stop"] = new { post = new { summary = "Stop a game server gracefully", parameters = new[] { new { name = "id", in_ = "path", required = true, schema = new { type = "string" }, description = "Server ID" } }, responses = new { _200 = new { description = "Operation result" } } } },
                ["/api/v1/servers/{id}/restart"] = new { post = new { summary = "Restart a game server", parameters = new[] { new { name = "id", in_ = "path", required = true, schema = new { type = "string" }, description = "Server ID" } }, responses = new { _200 = new { description = "Operation result" } } } },
                ["/api/v1/servers/{id}/logs"] = new { get = new { summary = "Stream server console logs", parameters = new[] { new { name = "id", in_ = "path", required = true, schema = new { type = "string" }, description = "Server ID" } }, responses = new { _200 = new { description = "Live log lines" } } } },
                ["/api/v1/servers/{id}/players"] = new { get = new { summary = "Query connected players", parameters = new[] { new { name = "id", in_ = "path", required = true, schema = new { type = "string" }, description = "Server ID" } }, responses = new { _200 = new { description = "Connected player list" } } } }
            };

            var spec = new { openapi = version, info = info, servers = servers, components = components, security = security, paths = paths };
            // SpecNamingPolicy applies to every anonymous-object member at any depth, so in_ is
            // written as in and _200 as 200. Every other member name keeps the casing it has in
            // the code.
            byte[] data = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(spec, new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = new SpecNamingPolicy() }));
            response.ContentType = "application/json; charset=utf-8";
            response.StatusCode = 200;
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
            response.Close();
        }

        // C# names cannot be "in" or "200": the members are written in_ and _200 and the
        // underscores are dropped here. Dictionary keys (the paths) are left as they are.
        private sealed class SpecNamingPolicy : JsonNamingPolicy
        {
            /// <summary>
            /// Trim strips all leading and trailing underscores but keeps inner ones, and changes
            /// nothing else. Names such as securitySchemes therefore stay as written.
            /// </summary>
            public override string ConvertName(string name) => name.Trim('_');
        }

        public static void ServeSwaggerUi(HttpListenerResponse response)
        {
            // The closing quotes sit at column zero, so the raw literal keeps each line's
            // indentation as written. The page loads its spec from /swagger.json and pulls the
            // Swagger UI script and stylesheet from an external CDN, so the browser needs network
            // access to render it. The CSS filter inverts the default light theme to give a dark
            // look.
            string html = """
<!DOCTYPE html>
<html lang="en">
<head>
  <meta charset="UTF-8">
  <title>TELROVEL-GSM API Documentation</title>
  <link rel="stylesheet" href="https://unpkg.com/swagger-ui-dist@5/swagger-ui.css" />
  <link rel="icon" type="image/png" href="/favicon.ico" />
  <style>
    body { margin: 0; background: #0f172a; }
    .swagger-ui { filter: invert(88%) hue-rotate(180deg); }
    .swagger-ui .topbar { display: none; }
  </style>
</head>
<body>
  <div id="swagger-ui"></div>
  <script src="https://unpkg.com/swagger-ui-dist@5/swagger-ui-bundle.js"></script>
  <script>
    window.onload = () => {
      SwaggerUIBundle({
        url: '/swagger.json',
        dom_id: '#swagger-ui',
        deepLinking: true,
        presets: [ SwaggerUIBundle.presets.apis ]
      });
    };
  </script>
</body>
</html>
""";
            // As with the spec, the length is taken from the encoded bytes before writing, and
            // Close ends the response.
            byte[] data = Encoding.UTF8.GetBytes(html);
            response.ContentType = "text/html; charset=utf-8";
            response.StatusCode = 200;
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
            response.Close();
        }
    }
}
