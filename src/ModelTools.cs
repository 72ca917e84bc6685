/*
 * Dispatches named tool requests against the active Revit document and returns plain anonymous
 * objects describing levels, basic wall types, elements and selections, and it also holds a wall
 * creator that can be retried safely. Execute is the single entry point. Apart from the context,
 * stair-project and self-test requests, every request must carry the document token that
 * get_context handed out; Token keeps one such token per live Document in the documents list. Wall
 * creation stamps an extensible storage entity on both the new wall and a DataStorage marker, so a
 * retried request_id returns the earlier wall instead of building another. Verify exercises that
 * creator in a throwaway project and rolls everything back.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Revit2020Mcp
{
    public sealed class ModelTools
    {
        /// <summary>
        /// Failure preprocessor attached to wall transactions. If any failure message has Error
        /// severity or higher, the whole transaction rolls back; warnings alone let the commit
        /// continue with them still present.
        /// </summary>
        private sealed class RollBackOnError : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
            {
                return accessor.GetFailureMessages().Any(m => m.GetSeverity() >= FailureSeverity.Error)
                    ? FailureProcessingResult.ProceedWithRollBack
                    : FailureProcessingResult.Continue;
            }
        }

        /// <summary>
        /// Maximum number of ids that FindPage returns in one page.
        /// </summary>
        private const int PageSize = 200;
        /// <summary>
        /// Identifies the extensible storage schema used to mark walls created by request;
        /// WallSchema, the ExtensibleStorageFilter and the entity reads all key on it.
        /// </summary>
        private static readonly Guid SchemaId = new Guid("409ea38f-93f8-4236-a24d-e116ad93dea2");
        /// <summary>
        /// Maps the category names accepted by find_elements to built-in categories. Lookup uses
        /// the default comparer, so keys are case-sensitive, and an unknown name makes the indexer
        /// throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, BuiltInCategory> Categories =
            new Dictionary<string, BuiltInCategory>
            {
                { "walls", BuiltInCategory.OST_Walls },
                { "doors", BuiltInCategory.OST_Doors },
                { "windows", BuiltInCategory.OST_Windows },
                { "floors", BuiltInCategory.OST_Floors },
                { "columns", BuiltInCategory.OST_Columns },
                { "beams", BuiltInCategory.OST_StructuralFraming }
            };

        // Keeps a live reference; a numeric hash can be reused after close.
        private readonly List<KeyValuePair<Document, string>> documents =
            new List<KeyValuePair<Document, string>>();

        private static int Id(Element e) { return e.Id.IntegerValue; }
        /// <summary>
        /// Converts Revit internal feet to millimetres at 304.8 mm per foot, rounded to 5 decimals
        /// so round trips compare exactly; 4000/304.8 ft comes back as 4000.
        /// </summary>
        private static double Mm(double feet) { return Math.Round(feet * 304.8, 5); }

        /// <summary>
        /// Accepts any value Convert.ToInt32 understands, such as a boxed long or a numeric string,
        /// and throws ArgumentException when no element has that id.
        /// </summary>
        private static Element Find(Document d, object id)
        {
            Element e = d.GetElement(new ElementId(Convert.ToInt32(id)));
            if (e == null)
                throw new ArgumentException("Element missing: " + id);
            return e;
        }

        /// <summary>
        /// Returns a random 32-character hex token bound to this Document instance. Closed
        /// documents are pruned first, so a reopened file gets a fresh token and stale ones stop
        /// matching. Repeated calls for the same open document return the same token.
        /// </summary>
        private string Token(Document d)
        {
            documents.RemoveAll(entry => !entry.Key.IsValidObject);
            foreach (var entry in documents)
                if (entry.Key.Equals(d))
                    return entry.Value;

            string token = Guid.NewGuid().ToString("N");
            documents.Add(new KeyValuePair<Document, string>(d, token));
            return token;
        }

        /// <summary>
        /// Requests with a known name fall through to the switch only after the token check, so a
        /// client that held a token for another or closed document gets an error telling it to call
        /// get_context again.
        /// </summary>
        public object Execute(UIApplication app, Request request)
        {
            var args = request.args;
            UIDocument uidoc = app.ActiveUIDocument;
            Document doc = uidoc == null ? null : uidoc.Document;

            if (request.name == "create_spiral_stair_project")
            {
                return SpiralStair.CreateProject(app, (string)args["file_stem"], new RollBackOnError());
            }

            // Needs no open document; each document field is null when nothing is active, and
            // calling it registers the active document's token.
            if (request.name == "get_context")
                return new
                {
                    version = app.Application.VersionNumber,
                    build = app.Application.VersionBuild,
                    document = doc == null ? null : Token(doc),
                    title = doc == null ? null : doc.Title,
                    view = uidoc == null || uidoc.ActiveView == null ? null : uidoc.ActiveView.Name
                };

            if (request.name == "verify_wall_in_temporary_project")
                return Verify(app);

            // Rejects the request when there is no valid active document, no "document" argument,
            // or a token that differs from the one Token now returns for the active document.
            object claimed;
            if (doc == null || !doc.IsValidObject || !args.TryGetValue("document", out claimed) ||
                !string.Equals(claimed as string, Token(doc), StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "Active document changed or closed. Read get_context again.");

            switch (request.name)
            {
                case "list_levels":
                    // Sorted by project elevation; both elevations are reported in millimetres.
                    return Levels(doc).OrderBy(x => x.ProjectElevation).Select(
                        x => new { id = Id(x), name = x.Name, elevation_mm = Mm(x.Elevation), project_elevation_mm = Mm(x.ProjectElevation) }).ToArray();
                case "list_wall_types":
                    return Types(doc).Select(x => new { id = Id(x), name = x.Name, width_mm = Mm(x.Width) }).ToArray();
                case "find_elements":
                    return FindPage(doc, args);
                case "get_elements":
                    return Elements(doc, args).Select(Describe).ToArray();
                case "select_elements":
                    {
                        // Duplicate ids are collapsed before selecting. The reply reads the
                        // selection back, so it reports what Revit actually selected.
                        List<ElementId> ids = Elements(doc, args).Select(e => e.Id).Distinct().ToList();
                        uidoc.Selection.SetElementIds(ids);
                        return new { selected_ids = uidoc.Selection.GetElementIds().Select(i => i.IntegerValue).ToArray() };
                    }
                case "create_wall":
                    return Describe(CreateWall(doc, args));
                default:
                    throw new ArgumentException("Unknown Revit tool.");
            }
        }

        /// <summary>
        /// Pages through elements of one category in ascending id order. The caller passes
        /// next_after_id back as after_id to get the following page, and a null next_after_id means
        /// the last page. The optional level_id narrows the results with an ElementLevelFilter.
        /// </summary>
        private static object FindPage(Document d, Dictionary<string, object> a)
        {
            BuiltInCategory category = Categories[(string)a["category"]];
            int after = a.ContainsKey("after_id") ? Convert.ToInt32(a["after_id"]) : 0;

            // Keep a small candidate window instead of allocating/sorting every element.
            var ids = new SortedSet<int>();
            bool hasMore = false;
            int maximum = 0;
            using (var collector = new FilteredElementCollector(d).OfCategory(category)
                .WhereElementIsNotElementType())
            {
                if (a.ContainsKey("level_id"))
                    collector.WherePasses(new ElementLevelFilter(new ElementId(Convert.ToInt32(a["level_id"]))));

                using (FilteredElementIdIterator it = collector.GetElementIdIterator())
                    while (it.MoveNext())
                    {
                        int id = it.Current.IntegerValue;
                        // Ids at or below the cursor belong to earlier pages.
                        if (id <= after)
                            continue;
                        // Once the window is full, any further id means another page exists. A
                        // smaller id replaces the current largest, so the window keeps the 200
                        // smallest ids above the cursor whatever order the collector yields them
                        // in. For example, with 200 ids up to 900 held, an incoming 450 evicts
                        // 900, and the new maximum becomes the next largest kept id.
                        if (ids.Count == PageSize)
                        {
                            hasMore = true;
                            if (id < maximum)
                            {
                                ids.Remove(maximum);
                                ids.Add(id);
                                maximum = ids.Max;
                            }
                        }
                        else
                        {
                            ids.Add(id);
                            maximum = Math.Max(id, maximum);
                        }
                    }
            }

            var items = ids.Select(i => d.GetElement(new ElementId(i))).Select(e => new
            {
                id = Id(e),
                name = e.Name,
                level_id = e.LevelId.IntegerValue
            }).ToArray();
            // When more elements exist, the cursor is the largest id on this page; because only
            // ids above it are taken next time, no element is skipped or repeated.
            return new { elements = items, next_after_id = hasMore ? (int?)maximum : null };
        }

        /// <summary>
        /// Expects "ids" to be any enumerable of id values. It fails on the first missing element
        /// instead of skipping it.
        /// </summary>
        private static List<Element> Elements(Document d, Dictionary<string, object> a)
        {
            return ((System.Collections.IEnumerable)a["ids"]).Cast<object>()
                .Select(i => Find(d, i)).ToList();
        }

        private static IEnumerable<Level> Levels(Document d)
        {
            return new FilteredElementCollector(d).OfClass(typeof(Level)).Cast<Level>();
        }

        /// <summary>
        /// Only basic walls are listed, which matches the kinds CreateWall accepts.
        /// </summary>
        private static IEnumerable<WallType> Types(Document d)
        {
            return new FilteredElementCollector(d).OfClass(typeof(WallType)).Cast<WallType>()
                .Where(t => t.Kind == WallKind.Basic);
        }

        /// <summary>
        /// Reports the parameter value twice. raw_value holds the stored value in internal units,
        /// with ElementId values as integers. value holds Revit's display text with units where one
        /// exists, falling back to the invariant-culture form of the raw value. Both stay null when
        /// the parameter has no value.
        /// </summary>
        private static object DescribeParameter(Parameter p)
        {
            object value = null;
            string text = null;
            if (p.HasValue)
            {
                switch (p.StorageType)
                {
                    case StorageType.String:
                        value = p.AsString();
                        break;
                    case StorageType.Double:
                        value = p.AsDouble();
                        break;
                    case StorageType.Integer:
                        value = p.AsInteger();
                        break;
                    case StorageType.ElementId:
                        value = p.AsElementId().IntegerValue;
                        break;
                }
                if (p.StorageType != StorageType.None && p.StorageType != StorageType.String)
                    text = p.AsValueString();
                if (string.IsNullOrEmpty(text) && value != null)
                    text = Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            return new
            {
                id = p.Id.IntegerValue,
                name = p.Definition.Name,
                value = text,
                storage_type = p.StorageType.ToString(),
                raw_value = value
            };
        }

        /// <summary>
        /// Orders parameters by id so the listing follows parameter ids rather than the
        /// collection's enumeration order.
        /// </summary>
        private static int ParameterOrder(Parameter p)
        {
            return p.Id.IntegerValue;
        }

        /// <summary>
        /// Length and height are filled only for walls: length needs a location curve and height
        /// needs the user height parameter, otherwise they are null.
        /// </summary>
        private static object Describe(Element e)
        {
            // Compact fields that save an address or type lookup; full parameter list stays here.
            var wall = e as Wall;
            var curve = e.Location as LocationCurve;
            Parameter height = e.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
            return new
            {
                id = Id(e),
                unique_id = e.UniqueId,
                name = e.Name,
                type_id = e.GetTypeId().IntegerValue,
                level_id = e.LevelId.IntegerValue,
                length_mm = wall == null || curve == null ? (double?)null : Mm(curve.Curve.Length),
                height_mm = wall == null || height == null ? (double?)null : Mm(height.AsDouble()),
                parameters = e.Parameters.Cast<Parameter>().OrderBy(ParameterOrder).Select(DescribeParameter).ToArray()
            };
        }

        /// <summary>
        /// Reads an [x, y] pair in millimetres and converts it to feet at the given elevation;
        /// [4000, 0] becomes (13.1234…, 0, z). Any count other than two throws.
        /// </summary>
        private static XYZ Point(object data, double z)
        {
            double[] v = ((System.Collections.IEnumerable)data).Cast<object>()
                .Select(x => Convert.ToDouble(x, CultureInfo.InvariantCulture) / 304.8).ToArray();
            if (v.Length != 2)
                throw new ArgumentException("Expected XY in mm.");
            return new XYZ(v[0], v[1], z);
        }

        /// <summary>
        /// Reuses the schema if it is already registered in this session; otherwise it builds one
        /// with two string fields, RequestId and Signature.
        /// </summary>
        private static Schema WallSchema()
        {
            Schema existing = Schema.Lookup(SchemaId);
            if (existing != null)
                return existing;
            var b = new SchemaBuilder(SchemaId);
            b.SetSchemaName("Revit2020McpWallRequest");
            b.AddSimpleField("RequestId", typeof(string));
            b.AddSimpleField("Signature", typeof(string));
            return b.Finish();
        }

        /// <summary>
        /// Creates a straight basic wall from millimetre input, or returns the wall that an earlier
        /// call with the same request_id created. Retries are detected through entities under
        /// SchemaId. New walls store "requestId/wallUniqueId" and a DataStorage marker stores the
        /// same value; older walls may store the bare request_id.
        /// </summary>
        private static Wall CreateWall(Document d, Dictionary<string, object> a)
        {
            if (d.IsFamilyDocument || d.IsReadOnly)
                throw new InvalidOperationException("A writable project is required.");

            string requestId = (string)a["request_id"];
            // Accepts only 32 lowercase hex digits, the same form as Guid "N" strings, so the "/"
            // separator used in stored ids cannot occur inside a request id.
            if (requestId == null || !Regex.IsMatch(requestId, "\\A[0-9a-f]{32}\\z"))
                throw new ArgumentException("Invalid request_id.");

            Level level = Find(d, a["level_id"]) as Level;
            WallType type = Find(d, a["type_id"]) as WallType;
            if (level == null || type == null || type.Kind != WallKind.Basic)
                throw new ArgumentException("Choose a level and basic wall type.");

            // Both ends sit at the level's project elevation; height is converted from millimetres
            // to feet.
            XYZ s = Point(a["start"], level.ProjectElevation);
            XYZ f = Point(a["end"], level.ProjectElevation);
            double h = Convert.ToDouble(a["height_mm"], CultureInfo.InvariantCulture) / 304.8;

            // Ordered bindings and binary floats, not labels or culture-specific decimals.
            string signature = string.Join("/", new[] { Id(level), Id(type), s.X, s.Y, f.X, f.Y, h }
                .Select(x => x.ToString("R", CultureInfo.InvariantCulture)));
            Schema schema = WallSchema();
            bool copied = false;
            Wall legacyWall = null;
            using (var collector = new FilteredElementCollector(d)
                .WherePasses(new ExtensibleStorageFilter(SchemaId)))
                foreach (Element existing in collector)
                {
                    Entity entity = existing.GetEntity(schema);
                    string storedId = entity.Get<string>("RequestId");
                    // Skips entities that belong to other requests, and also ids that only share a
                    // prefix, because the match requires either the exact id or the id followed by
                    // "/".
                    if (storedId == null || (storedId != requestId && !storedId.StartsWith(requestId + "/", StringComparison.Ordinal)))
                        continue;

                    // An unrelated replacement in a legacy dataset must not mask a deleted wall.
                    var original = existing as Wall;
                    // A suffixed marker names the wall it was written with. If that wall is gone,
                    // the request is refused even when a copy still carries the entity, so a
                    // deleted wall is never silently replaced.
                    if (existing is DataStorage && storedId.Length > requestId.Length)
                    {
                        original = d.GetElement(storedId.Substring(requestId.Length + 1)) as Wall;
                        if (original == null)
                            throw new InvalidOperationException(
                                "The original wall was removed. Use a new request ID to create another wall.");
                    }
                    else
                    {
                        // Skips elements that are not walls, such as a marker with a bare id.
                        if (original == null)
                            continue;
                        // A wall whose stored suffix names a different UniqueId received the
                        // entity through copying. It is noted and skipped, so the copy is never
                        // returned as the original.
                        if (storedId != requestId && storedId != (requestId + "/" + original.UniqueId))
                        {
                            copied = true;
                            continue;
                        }
                    }

                    // The same request id with different geometry is refused rather than returning
                    // or moving the earlier wall.
                    if (entity.Get<string>("Signature") != signature)
                        throw new InvalidOperationException(
                            "Request ID already used with different geometry.");
                    // Only a suffixed match reaches this point as the genuine wall, so it is
                    // returned immediately.
                    if (storedId != requestId)
                        return original;
                    // Bare-id matches are collected across the whole loop so that two walls
                    // sharing one id can be detected.
                    if (legacyWall != null)
                        throw new InvalidOperationException(
                            "Multiple legacy walls carry this request ID.");
                    legacyWall = original;
                }

            if (legacyWall != null)
                return legacyWall;
            // A copy was seen but neither the original wall nor its marker was found.
            if (copied)
                throw new InvalidOperationException(
                    "The original wall was removed. A copied wall still carries this request ID. " +
                    "Use a new request ID to create another wall.");

            using (Transaction t = new Transaction(d, "MCP - Create wall"))
            {
                if (t.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("Could not start transaction.");
                // Clearing failures after rollback, together with RollBackOnError, makes the
                // Commit check below throw instead of leaving a wall with errors.
                t.SetFailureHandlingOptions(t.GetFailureHandlingOptions()
                    .SetClearAfterRollback(true)
                    .SetFailuresPreprocessor(new RollBackOnError()));

                // The wall is created with zero base offset, without flipping, and as
                // non-structural; the entity is written only after creation, because the stored id
                // includes the new wall's UniqueId.
                Wall wall = Wall.Create(d, Line.CreateBound(s, f), type.Id, level.Id, h, 0.0, false, false);
                Entity key = new Entity(schema);
                key.Set("RequestId", requestId + "/" + wall.UniqueId);
                key.Set("Signature", signature);
                wall.SetEntity(key);
                // The separate marker survives deletion of the wall. This lets a later retry
                // detect that the original was removed instead of creating a duplicate.
                DataStorage marker = DataStorage.Create(d);
                marker.SetEntity(key);
                if (t.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException("Wall transaction did not commit.");
                return wall;
            }
        }

        /// <summary>
        /// Self-test that runs CreateWall in a new temporary imperial project. It checks a 4000 ×
        /// 3000 mm wall, a same-id retry, a geometry conflict, retries after the wall is copied and
        /// then deleted, and that rolling back removes everything. The project is closed without
        /// saving whether the checks pass or throw.
        /// </summary>
        private static object Verify(UIApplication app)
        {
            Document d = app.Application.NewProjectDocument(UnitSystem.Imperial);
            try
            {
                // A new project may have no level, so one is created at elevation 0 if needed.
                Level level = Levels(d).FirstOrDefault();
                if (level == null)
                    using (Transaction t = new Transaction(d, "Temporary test level"))
                    {
                        if (t.Start() != TransactionStatus.Started)
                            throw new InvalidOperationException("Temporary level transaction failed to start.");
                        level = Level.Create(d, 0.0);
                        if (t.Commit() != TransactionStatus.Committed)
                            throw new InvalidOperationException("Temporary level could not be created.");
                    }
                Dictionary<string, object> input = new Dictionary<string, object>
                {
                    { "level_id", Id(level) }, { "type_id", Id(Types(d).First()) },
                    { "start", new[] { 0, 0 } }, { "end", new[] { 4000, 0 } },
                    { "height_mm", 3000 }, { "request_id", Guid.NewGuid().ToString("N") }
                };
                using (TransactionGroup group = new TransactionGroup(d, "MCP verification"))
                {
                    if (group.Start() != TransactionStatus.Started)
                        throw new InvalidOperationException("Temporary verification could not start.");
                    Wall wall = CreateWall(d, input);
                    ElementId id = wall.Id;
                    double length = Mm(((LocationCurve)wall.Location).Curve.Length);
                    double height = Mm(wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble());
                    // The second call with identical input must return the same element rather
                    // than a new wall.
                    bool reused = CreateWall(d, input).Id == id;

                    var changed = new Dictionary<string, object>(input);
                    changed["height_mm"] = 3200;
                    bool conflict = false;
                    bool copyRejected = false;
                    bool deletedRejected = false;
                    try { CreateWall(d, changed); }
                    catch (InvalidOperationException e) { conflict = e.Message.Contains("different geometry"); }

                    // The nested group lets the copy-and-delete damage be rolled back while the
                    // outer group stays open.
                    using (TransactionGroup copy = new TransactionGroup(d, "Temporary copy test"))
                    {
                        if (copy.Start() != TransactionStatus.Started)
                            throw new InvalidOperationException("Temporary copy test could not start.");
                        ICollection<ElementId> copiedWalls;
                        using (Transaction t = new Transaction(d, "Copy wall for retry verification"))
                        {
                            if (t.Start() != TransactionStatus.Started)
                                throw new InvalidOperationException("Temporary copy transaction failed to start.");
                            // The offset is in feet, 20 ft or 6096 mm along Y. The copy carries
                            // the wall's entity while the original is deleted, so the retry sees
                            // only a copied wall plus the marker.
                            copiedWalls = ElementTransformUtils.CopyElement(
                                d, id, new XYZ(0, 20, 0));
                            d.Delete(id);
                            if (t.Commit() != TransactionStatus.Committed)
                                throw new InvalidOperationException("Temporary copy transaction failed.");
                        }
                        // Whichever of the copy and the marker is enumerated first, the thrown
                        // message contains "original wall was removed".
                        try { CreateWall(d, input); }
                        catch (InvalidOperationException e) { copyRejected = e.Message.Contains("original wall was removed"); }
                        using (Transaction t = new Transaction(d, "Remove remaining copies"))
                        {
                            if (t.Start() != TransactionStatus.Started)
                                throw new InvalidOperationException("Temporary deletion failed to start.");
                            d.Delete(copiedWalls);
                            if (t.Commit() != TransactionStatus.Committed)
                                throw new InvalidOperationException("Temporary deletion failed.");
                        }
                        // With the copies gone, only the marker remains, and it must still refuse
                        // the request id.
                        try { CreateWall(d, input); }
                        catch (InvalidOperationException e) { deletedRejected = e.Message.Contains("original wall was removed"); }
                        if (copy.RollBack() != TransactionStatus.RolledBack)
                            throw new InvalidOperationException("Copy test rollback failed.");
                    }
                    // After the copy group rolls back, the original wall must exist again.
                    if (d.GetElement(id) == null)
                        throw new InvalidOperationException("Copy test rollback failed.");

                    if (group.RollBack() != TransactionStatus.RolledBack)
                        throw new InvalidOperationException("Temporary verification rollback failed.");
                    // Rolling back the outer group must remove the wall created by this test.
                    bool rolledBack = d.GetElement(id) == null;
                    if (length != 4000 || height != 3000 || !reused || !conflict ||
                        !copyRejected || !deletedRejected || !rolledBack)
                        throw new InvalidOperationException("Wall verification failed.");
                    return new
                    {
                        length_mm = length,
                        height_mm = height,
                        retry_same_id = reused,
                        copy_rejected = copyRejected,
                        conflict_rejected = conflict,
                        deleted_rejected = deletedRejected,
                        rolled_back = rolledBack
                    };
                }
            }
            finally
            {
                // Close(false) discards the temporary project. A failed close throws from inside
                // finally and replaces any earlier exception.
                if (!d.Close(false))
                    throw new InvalidOperationException("Temporary project could not close.");
            }
        }
    }
}
