/*
 * Builds a metric test model in a transaction, saves it to a uniquely named temporary file and
 * closes it, then starts the add-in and a background thread that runs raised external events until
 * cancelled. Tests reach the add-in only over HTTP. Post wraps a JSON-RPC 2.0 request, Tool sends
 * tools/call, and Call and Fails unwrap the tool's text content while asserting success or
 * failure. Open must come before document-bound tools, since it activates the model and returns
 * the token they take. Dispose stops the add-in first, then the thread, then deletes the model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace Revit2020Mcp.Tests
{
    /// <summary>
    /// Starts the add-in as the stand-in Revit.exe does: App.OnStartup, then raised external events
    /// run on a thread of their own. The saved test model holds levels at 0, 3000 and -1000 mm and
    /// 250 walls, the last 50 on the 3000 mm level.
    /// </summary>
    public sealed class RevitFixture : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps separate runs from sharing or overwriting one model file.
        /// </summary>
        private readonly string model = Path.Combine(Path.GetTempPath(), "Revit2020Mcp-" + Guid.NewGuid().ToString("N") + ".rvt");
        private readonly App app = new App();
        private readonly UIControlledApplication controlled = new UIControlledApplication();
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly Thread revit;
        private readonly UIApplication ui = new UIApplication(new Application());
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// Id of the one curtain wall type, so tests can offer a wall type that is not basic.
        /// </summary>
        public readonly int CurtainTypeId;

        public RevitFixture()
        {
            Document d = ui.Application.NewProjectDocument(UnitSystem.Metric);
            using (var t = new Transaction(d, "Test model"))
            {
                t.Start();
                // The new project's first level is the ground level at 0 mm, which holds the first
                // 200 walls.
                var ground = new FilteredElementCollector(d).OfClass(typeof(Level)).First();
                // Revit's internal length unit is the foot, so 3000 mm becomes 3000 / 304.8 ≈ 9.84
                // ft.
                Level upper = Level.Create(d, 3000 / 304.8);
                Level.Create(d, -1000 / 304.8);
                var types = new FilteredElementCollector(d).OfClass(typeof(WallType)).Cast<WallType>().ToList();
                // Single throws unless the template has exactly one curtain type, which stops the
                // fixture early.
                CurtainTypeId = types.Single(w => w.Kind == WallKind.Curtain).Id.IntegerValue;
                // Each wall runs from x = 0 to x = 10 ft at y = i, with height 10 ft, so it is
                // 3048 mm long and 3048 mm tall. Walls 0–199 go on the ground level and walls
                // 200–249 on the upper level.
                for (int i = 0; i < 250; i++)
                    Wall.Create(d, Line.CreateBound(new XYZ(0, i, 0), new XYZ(10, i, 0)), types[0].Id,
                        i < 200 ? ground.Id : upper.Id, 10, 0, false, false);
                t.Commit();
            }
            // The model is saved and closed here, so the add-in first sees it when Open activates
            // it.
            d.SaveAs(model, new SaveAsOptions());
            d.Close(false);
            // Post always targets port 38765, so this value and the URL there must agree.
            Environment.SetEnvironmentVariable("REVIT_MCP_PORT", "38765");
            app.OnStartup(controlled);
            revit = new Thread(() => ExternalEvent.RunRaised(ui, stop.Token));
            revit.Start();
        }

        /// <summary>Opens a fresh copy of the test model and returns its token.</summary>
        public string Open()
        {
            ui.OpenAndActivateDocument(model);
            return Call("get_context", new { })["document"];
        }

        public dynamic Post(string method, object parameters)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                string body = json.Serialize(new { jsonrpc = "2.0", id = 1, method, @params = parameters });
                // The reply is deserialized into nested Dictionary<string, object> and object[]
                // values, which callers index through dynamic.
                return json.DeserializeObject(client.UploadString("http://localhost:38765/mcp/", body));
            }
        }

        private Dictionary<string, object> Tool(string name, object arguments)
        {
            return Post("tools/call", new { name, arguments })["result"];
        }

        public dynamic Call(string name, object arguments)
        {
            Dictionary<string, object> result = Tool(name, arguments);
            string text = ((dynamic)result)["content"][0]["text"];
            // The tool's text is the assertion message, so a failed call shows the add-in's own
            // error.
            Assert.False(result.ContainsKey("isError"), text);
            return json.DeserializeObject(text);
        }

        /// <summary>Calls a tool that must fail and returns its message.</summary>
        public string Fails(string name, object arguments)
        {
            dynamic result = Tool(name, arguments);
            // The call counts as failed only when the result carries isError set to true.
            Assert.True(result["isError"]);
            return result["content"][0]["text"];
        }

        public void Dispose()
        {
            app.OnShutdown(controlled);
            stop.Cancel();
            // Join waits for the event thread to end after cancellation, so the file is deleted
            // only when nothing can still act on it.
            revit.Join();
            File.Delete(model);
        }
    }
}
