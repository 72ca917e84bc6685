/*
 * Runs a local HTTP endpoint on one background thread and turns each POSTed message into a
 * JSON-RPC reply. Listen accepts requests one at a time, Serve reads and parses the body and
 * writes the reply, and Answer dispatches on the method name. A tool call is handed to the
 * delegate given to the constructor as a Request, and the object it returns is serialized into the
 * result text, so that delegate runs on the listener thread. Stop closes the listener, which makes
 * a waiting GetContext fail and so ends the loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Revit2020Mcp
{
    /// <summary>
    /// MCP over HTTP: JSON-RPC 2.0 requests are POSTed to http://localhost:PORT/mcp/ and answered
    /// with application/json. REVIT_MCP_PORT overrides the default port.
    /// </summary>
    internal sealed class McpServer
    {
        private const int DefaultPort = 8765;
        private readonly Func<Request, object> run;
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// The length limit is raised to int.MaxValue so that large request bodies and tool results
        /// are not rejected by the serializer's default limit.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        internal McpServer(Func<Request, object> run) { this.run = run; }

        internal void Start()
        {
            string port = Environment.GetEnvironmentVariable("REVIT_MCP_PORT");
            // With REVIT_MCP_PORT unset or empty, port 8765 is used; otherwise the variable's text
            // goes into the prefix exactly as it is.
            string prefix = "http://localhost:" + (string.IsNullOrEmpty(port) ? DefaultPort.ToString() : port) + "/mcp/";
            listener.Prefixes.Add(prefix);
            listener.Start();
            // A background thread does not keep the process alive, and every request is served in
            // turn on this one thread.
            new Thread(Listen) { IsBackground = true, Name = "Revit2020Mcp endpoint" }.Start();
            Trace.WriteLine("Revit2020Mcp: MCP endpoint " + prefix);
        }

        internal void Stop() { listener.Close(); }

        private void Listen()
        {
            // A failed GetContext ends the thread. A failure while serving a request is only
            // traced, and the loop goes on to the next request.
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                try { Serve(context); }
                catch (Exception e) { Trace.WriteLine("Revit2020Mcp: " + e.Message); }
            }
        }

        private void Serve(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            // Only POST carries a message; any other verb gets status 405 with no body.
            if (context.Request.HttpMethod != "POST")
            {
                response.StatusCode = 405;
                response.Close();
                return;
            }
            Dictionary<string, object> message = null;
            // A body that does not parse as a JSON object leaves message null. It is later
            // answered as a parse error (-32700) with a null id.
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                try { message = json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd()); }
                catch (Exception) { }
            // Only a missing id key marks a notification, so a message with "id": null is still
            // answered.
            if (message != null && !message.ContainsKey("id"))
            {
                // A notification gets no answer.
                response.StatusCode = 202;
                response.Close();
                return;
            }
            object reply = message == null ? Error(null, -32700, "Parse error") : Answer(message);
            // The status stays at the default 200 for every JSON reply, error replies included.
            byte[] body = Encoding.UTF8.GetBytes(json.Serialize(reply));
            response.ContentType = "application/json";
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        private object Answer(Dictionary<string, object> message)
        {
            // Indexing id cannot miss, because Serve answers only messages that have the key. A
            // missing or non-object params becomes an empty dictionary.
            object id = message["id"], method, value;
            message.TryGetValue("method", out method);
            message.TryGetValue("params", out value);
            var parameters = value as Dictionary<string, object> ?? new Dictionary<string, object>();
            // A missing or non-string method gives null here and falls to the default branch.
            switch (method as string)
            {
                case "initialize":
                    // The client's protocolVersion is echoed back unchanged, or null if it was
                    // absent.
                    parameters.TryGetValue("protocolVersion", out value);
                    return Result(id, new
                    {
                        protocolVersion = value,
                        capabilities = new { tools = new Dictionary<string, object>() },
                        serverInfo = new { name = "Revit2020Mcp", version = "1.0.0" }
                    });
                case "ping":
                    return Result(id, new Dictionary<string, object>());
                case "tools/list":
                    // The embedded tool list is read and parsed again on every call.
                    using (var tools = new StreamReader(typeof(McpServer).Assembly.GetManifestResourceStream("Revit2020Mcp.Tools.json")))
                        return Result(id, new { tools = json.DeserializeObject(tools.ReadToEnd()) });
                case "tools/call":
                    // A missing or non-string name, or an exception from the delegate, becomes a
                    // result with isError set rather than a JSON-RPC error.
                    try
                    {
                        parameters.TryGetValue("arguments", out value);
                        var request = new Request
                        {
                            name = (string)parameters["name"],
                            args = value as Dictionary<string, object> ?? new Dictionary<string, object>()
                        };
                        // For example, a returned object { count = 3 } becomes the text
                        // {"count":3} in a single text item.
                        return Result(id, new { content = new[] { new { type = "text", text = json.Serialize(run(request)) } } });
                    }
                    catch (Exception e)
                    {
                        return Result(id, new { content = new[] { new { type = "text", text = e.Message } }, isError = true });
                    }
                default:
                    // The reply keeps the caller's id, even for an unknown method.
                    return Error(id, -32601, "Method not found");
            }
        }

        private static object Result(object id, object result)
        {
            return new Dictionary<string, object> { { "jsonrpc", "2.0" }, { "id", id }, { "result", result } };
        }

        private static object Error(object id, int code, string text)
        {
            return new Dictionary<string, object> { { "jsonrpc", "2.0" }, { "id", id }, { "error", new { code, message = text } } };
        }
    }
}
