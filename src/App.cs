using Autodesk.Revit.UI;
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Revit2020Mcp
{
    /// <summary>
    /// The class Revit loads from Revit2020Mcp.addin. It serves the MCP endpoint and runs every
    /// tool call on Revit's thread through one external event.
    /// </summary>
    public sealed class App : IExternalApplication
    {
        private ExternalEvent externalEvent;
        private McpServer server;

        public Result OnStartup(UIControlledApplication application)
        {
            var handler = new RequestHandler(new ModelTools());
            externalEvent = ExternalEvent.Create(handler);
            handler.Event = externalEvent;
            server = new McpServer(handler.Run);
            server.Start();
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            server.Stop();
            externalEvent.Dispose();
            return Result.Succeeded;
        }
    }

    /// <summary>
    /// Queues requests from the endpoint's thread and runs them when Revit calls Execute. The
    /// result or the exception goes back to the thread that queued the request, which waits.
    /// </summary>
    internal sealed class RequestHandler : IExternalEventHandler
    {
        private sealed class Call
        {
            public Request Request;
            public object Result;
            public Exception Error;
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim();
        }

        private readonly ModelTools tools;
        private readonly ConcurrentQueue<Call> calls = new ConcurrentQueue<Call>();
        internal ExternalEvent Event;

        internal RequestHandler(ModelTools tools) { this.tools = tools; }

        public string GetName() { return "Revit2020Mcp requests"; }

        public object Run(Request request)
        {
            var call = new Call { Request = request };
            calls.Enqueue(call);
            Event.Raise();
            call.Done.Wait();
            if (call.Error != null)
                throw call.Error;
            return call.Result;
        }

        public void Execute(UIApplication app)
        {
            Call call;
            while (calls.TryDequeue(out call))
            {
                try { call.Result = tools.Execute(app, call.Request); }
                catch (Exception e) { call.Error = e; }
                call.Done.Set();
            }
        }
    }
}
