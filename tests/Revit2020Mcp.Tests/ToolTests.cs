/*
 * Tests each tool of the add-in over the MCP endpoint through one shared RevitFixture, so every
 * test runs against the same running add-in and the same saved model. Most tests call Open first
 * and pass the token it returns. Expected numbers come from the fixture's model: three levels at
 * -1000, 0 and 3000 mm, and 250 walls that are 10 ft long and 10 ft tall, the last 50 on the 3000
 * mm level. Replies arrive as dictionaries and object arrays, so values are read with dynamic
 * indexing and cast before they are compared.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Revit2020Mcp.Tests
{
    /// <summary>One test a tool, each through the MCP endpoint, beside the rules the tools rest on.</summary>
    public sealed class ToolTests : IClassFixture<RevitFixture>
    {
        private readonly RevitFixture f;
        public ToolTests(RevitFixture fixture) { f = fixture; }

        /// <summary>
        /// Casts the reply array to object[] and pulls each element's "id" as an int, keeping reply
        /// order.
        /// </summary>
        private static int[] Ids(dynamic items) { return ((object[])items).Select(i => (int)((dynamic)i)["id"]).ToArray(); }

        [Fact]
        public void EndpointAnswersInitializeToolsListAndErrors()
        {
            // The server must echo back the protocol version the client asked for.
            dynamic result = f.Post("initialize", new { protocolVersion = "2025-03-26" })["result"];
            Assert.Equal("2025-03-26", result["protocolVersion"]);
            Assert.Equal("Revit2020Mcp", result["serverInfo"]["name"]);
            object[] tools = f.Post("tools/list", null)["result"]["tools"];
            // The tool names must come back in exactly this order, not just as the same set.
            Assert.Equal(new[] { "get_context", "list_levels", "list_wall_types", "find_elements", "get_elements",
                "select_elements", "create_wall", "verify_wall_in_temporary_project", "create_spiral_stair_project" },
                tools.Select(t => (string)((dynamic)t)["name"]));
            // -32601 is the JSON-RPC "method not found" code, returned for an unknown method. An
            // unknown tool name instead comes back as a tool result flagged isError.
            Assert.Equal(-32601, f.Post("tools/unknown", null)["error"]["code"]);
            Assert.Equal("Unknown Revit tool.", f.Fails("no_such_tool", new { document = f.Open() }));
        }

        [Fact]
        public void GetContextGivesTheTokenThatOtherToolsRequire()
        {
            string token = f.Open();
            dynamic context = f.Call("get_context", new { });
            Assert.Equal("2020", context["version"]);
            Assert.Equal(token, context["document"]);
            Assert.StartsWith("Revit2020Mcp-", (string)context["title"]);
            const string refused = "Active document changed or closed. Read get_context again.";
            // Without a document token the call is refused with the same message as a stale token.
            Assert.Equal(refused, f.Fails("list_levels", new { }));
            string newer = f.Open();
            Assert.NotEqual(token, newer);
            // Opening the model again issues a new token, and the earlier one stops working at
            // once.
            Assert.Equal(refused, f.Fails("list_levels", new { document = token }));
            Assert.Equal(3, f.Call("list_levels", new { document = newer }).Length);
        }

        [Fact]
        public void ListLevelsOrdersByElevationInMm()
        {
            dynamic levels = f.Call("list_levels", new { document = f.Open() });
            // Levels are sorted by elevation, not by name: Level 3 at -1000 mm comes before Level
            // 1 at 0 mm and Level 2 at 3000 mm.
            Assert.Equal(new[] { "Level 3", "Level 1", "Level 2" }, ((object[])levels).Select(l => (string)((dynamic)l)["name"]));
            Assert.Equal(new[] { -1000m, 0m, 3000m }, ((object[])levels).Select(l => (decimal)((dynamic)l)["elevation_mm"]));
        }

        [Fact]
        public void ListWallTypesGivesBasicTypesWithWidth()
        {
            dynamic types = f.Call("list_wall_types", new { document = f.Open() });
            Assert.Equal(new[] { 200, 300 }, ((object[])types).Select(t => (int)((dynamic)t)["width_mm"]));
        }

        [Fact]
        public void FindElementsPagesBy200AndFiltersByLevel()
        {
            string token = f.Open();
            dynamic first = f.Call("find_elements", new { document = token, category = "walls" });
            int[] ids = Ids(first["elements"]);
            // 250 walls exceed one page, so the first page holds exactly 200 and next_after_id is
            // the largest id on it.
            Assert.Equal(200, ids.Length);
            Assert.Equal(ids.Max(), first["next_after_id"]);
            // Passing that id as after_id returns the remaining 50 walls and a null cursor, which
            // marks the last page.
            dynamic rest = f.Call("find_elements", new { document = token, category = "walls", after_id = ids.Max() });
            Assert.Equal(50, Ids(rest["elements"]).Length);
            Assert.Null(rest["next_after_id"]);
            // Index 2 of the elevation-sorted list is the 3000 mm level, the one holding the last
            // 50 walls.
            int upper = f.Call("list_levels", new { document = token })[2]["id"];
            dynamic onUpper = f.Call("find_elements", new { document = token, category = "walls", level_id = upper });
            Assert.Equal(Ids(rest["elements"]), Ids(onUpper["elements"]));
            // A category with no elements gives an empty list, not an error.
            Assert.Empty(f.Call("find_elements", new { document = token, category = "doors" })["elements"]);
        }

        [Fact]
        public void GetElementsDescribesWallsAndRefusesMissingIds()
        {
            string token = f.Open();
            int id = f.Call("find_elements", new { document = token, category = "walls" })["elements"][0]["id"];
            dynamic wall = f.Call("get_elements", new { document = token, ids = new[] { id } })[0];
            // The first wall is 10 ft long and 10 ft tall, so both values are 10 × 304.8 = 3048
            // mm.
            Assert.Equal(3048m, wall["length_mm"]);
            Assert.Equal(3048m, wall["height_mm"]);
            Assert.Contains(wall["parameters"], (Predicate<object>)(p => (string)((dynamic)p)["value"] == "Level 1"));
            // A single missing id fails the whole request, and the message names that id.
            Assert.Equal("Element missing: 99999", f.Fails("get_elements", new { document = token, ids = new[] { id, 99999 } }));
        }

        [Fact]
        public void SelectElementsCollapsesRepeats()
        {
            string token = f.Open();
            int[] ids = Ids(f.Call("find_elements", new { document = token, category = "walls" })["elements"]);
            dynamic selected = f.Call("select_elements", new { document = token, ids = new[] { ids[1], ids[0], ids[1] } });
            // Repeated ids are dropped, and the rest keep the order of their first appearance: [b,
            // a, b] gives [b, a].
            Assert.Equal(new[] { ids[1], ids[0] }, ((object[])selected["selected_ids"]).Cast<int>());
        }

        [Fact]
        public void CreateWallReturnsTheSameWallOnRetryAndRefusesOtherRequests()
        {
            string token = f.Open();
            dynamic levels = f.Call("list_levels", new { document = token });
            int type = f.Call("list_wall_types", new { document = token })[0]["id"];
            string requestId = Guid.NewGuid().ToString("N");
            // levels[1] is the 0 mm level. The wall runs from (0, 0) to (4000, 3000) mm, so its
            // length is the 3-4-5 hypotenuse, 5000 mm.
            var input = new { document = token, level_id = levels[1]["id"], type_id = type, start = new[] { 0, 0 },
                end = new[] { 4000, 3000 }, height_mm = 2500, request_id = requestId };
            dynamic wall = f.Call("create_wall", input);
            Assert.Equal(5000m, wall["length_mm"]);
            Assert.Equal(2500, wall["height_mm"]);
            Assert.Equal(wall["id"], f.Call("create_wall", input)["id"]);
            // Searching from the new id onward finds exactly one wall, which shows the retry
            // created no second wall.
            dynamic walls = f.Call("find_elements", new { document = token, category = "walls", after_id = wall["id"] - 1 });
            Assert.Null(walls["next_after_id"]);
            Assert.Equal(1, walls["elements"].Length);
            // Reusing the request id with a different end point is refused rather than returning
            // the first wall.
            Assert.Equal("Request ID already used with different geometry.",
                f.Fails("create_wall", new { input.document, input.level_id, input.type_id, input.start, end = new[] { 4000, 0 }, input.height_mm, input.request_id }));
            // GUID format N is lowercase hex, so the same id in upper case is refused as invalid.
            Assert.Equal("Invalid request_id.",
                f.Fails("create_wall", new { input.document, input.level_id, input.type_id, input.start, input.end, input.height_mm, request_id = requestId.ToUpperInvariant() }));
            // The curtain type is refused even with a fresh request id.
            Assert.Equal("Choose a level and basic wall type.",
                f.Fails("create_wall", new { input.document, input.level_id, type_id = f.CurtainTypeId, input.start, input.end, input.height_mm, request_id = Guid.NewGuid().ToString("N") }));
        }

        [Fact]
        public void VerifyWallInTemporaryProjectPassesEveryCheck()
        {
            // This tool takes no document token and reports each check as a boolean.
            dynamic checks = f.Call("verify_wall_in_temporary_project", new { });
            Assert.Equal(4000, checks["length_mm"]);
            Assert.Equal(3000, checks["height_mm"]);
            foreach (string check in new[] { "retry_same_id", "copy_rejected", "conflict_rejected", "deleted_rejected", "rolled_back" })
                Assert.True(checks[check], check);
        }

        [Fact]
        public void CreateSpiralStairProjectSavesChecksAndOpensTheModel()
        {
            string stem = "stair_" + Guid.NewGuid().ToString("N");
            // The model is expected under the user's Personal folder, in Revit MCP\Models, named
            // after the stem.
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Revit MCP", "Models", stem + ".rvt");
            try
            {
                dynamic stair = f.Call("create_spiral_stair_project", new { file_stem = stem });
                // 18 rises give 17 treads. Over a 3000 mm height each rise is 3000 / 18 ≈ 166.7
                // mm, along a 1000 mm radius sweeping 330 degrees.
                Assert.Equal(new object[] { 18, 17, 1000, 330, 3000, true, file },
                    new[] { stair["rises"], stair["treads"], stair["radius_mm"], stair["sweep_degrees"], stair["height_mm"], stair["opened"], stair["file"] });
                Assert.True(File.Exists(file));
                dynamic context = f.Call("get_context", new { });
                // The saved project becomes the active document, so its title is the stem and the
                // expected view name becomes the active view.
                Assert.Equal(stem, context["title"]);
                Assert.Equal("旋转楼梯·轴测", context["view"]);
                // Calling again with the same stem is refused instead of overwriting the saved
                // file.
                Assert.StartsWith("Project already exists", f.Fails("create_spiral_stair_project", new { file_stem = stem }));
                // An empty stem, the reserved device name CON, a path separator and a 61-character
                // stem are all refused with the same message.
                foreach (string invalid in new[] { "", "CON", "a/b", new string('x', 61) })
                    Assert.Equal("Invalid or reserved file_stem.", f.Fails("create_spiral_stair_project", new { file_stem = invalid }));
            }
            finally
            {
                // The file is deleted even if an assertion fails, so later runs never find it
                // there.
                File.Delete(file);
            }
        }
    }
}
