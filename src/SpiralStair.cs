/*
 * Builds a new Revit project holding one 330-degree spiral stair, saves it under the user's
 * Documents folder and returns its measured geometry. CreateProject checks the file stem.
 * NewProject picks a template that has stair and railing types. MakeStair creates the levels and
 * the arc run, and FinishModel adds a railing and a starting 3D view. The project is saved to a
 * temporary file, closed, reopened and checked by ReadModel, and only then renamed to its final
 * name. Each transaction here goes through Edit with the caller's failures preprocessor, which is
 * also passed to the stair edit scope.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace Revit2020Mcp
{
    internal static class SpiralStair
    {
        /// <summary>
        /// Revit lengths are in feet, so the sizes below are millimetres divided by 304.8, and Mm
        /// converts back for the report.
        /// </summary>
        private const double MmPerFoot = 304.8;
        private const double Height = 9.84251968503937; // 3000 mm
        private const double RunWidth = 3.6089238845144354; // 1100 mm
        private const double Radius = 3.2808398950131235; // 1000 mm
        /// <summary>
        /// Eighteen risers give 17 treads, the count ReadModel checks, and a riser height of 3000 /
        /// 18 ≈ 166.67 mm.
        /// </summary>
        private const int Risers = 18;

        /// <summary>
        /// Rounds to two decimals, so Height reports as 3000 and Radius as 1000.
        /// </summary>
        private static double Mm(double feet)
        { return Math.Round(feet * MmPerFoot, 2); }

        /// <summary>
        /// Reuses a level within 0.00001 ft of z, otherwise creates one, so a transaction must
        /// already be open.
        /// </summary>
        private static Level AtElevation(Document doc, double z)
        {
            var found = new FilteredElementCollector(doc).OfClass(typeof(Level))
                .Cast<Level>().FirstOrDefault(l => Math.Abs(l.ProjectElevation - z) < 0.00001);
            return found ?? Level.Create(doc, z);
        }

        /// <summary>
        /// A failed start or commit throws. If action throws, the transaction is disposed
        /// uncommitted, which rolls back its changes, and failure messages are cleared after
        /// rollback.
        /// </summary>
        private static void Edit(Document doc, string name, Action action, IFailuresPreprocessor failures)
        {
            using (var tx = new Transaction(doc, name))
            {
                if (tx.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException(name + " could not start.");
                var options = tx.GetFailureHandlingOptions()
                    .SetClearAfterRollback(true)
                    .SetFailuresPreprocessor(failures);
                tx.SetFailureHandlingOptions(options);
                action();
                if (tx.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException(name + " failed.");
            }
        }

        private static Stairs MakeStair(Document doc, IFailuresPreprocessor failures)
        {
            // The levels are committed in their own transaction before the edit scope starts,
            // because scope.Start takes their ids.
            Level bottom = null, top = null;
            Edit(doc, "旋转楼梯标高", () =>
            {
                bottom = AtElevation(doc, 0);
                top = AtElevation(doc, Height);
            }, failures);
            using (var scope = new StairsEditScope(doc, "创建旋转楼梯"))
            {
                ElementId stairId = scope.Start(bottom.Id, top.Id);
                Stairs stair = (Stairs)doc.GetElement(stairId);
                Edit(doc, "创建弧形梯段", () =>
                {
                    stair.DesiredRisersNumber = Risers;
                    // 330 degrees is 5.7596 rad. Over the 1000 mm centre radius that is about
                    // 5759.6 mm of walking line, and dividing it by 17 treads gives a depth near
                    // 338.8 mm, so the treads fill the whole sweep.
                    double sweep = 330.0 * Math.PI / 180.0;
                    stair.ActualTreadDepth = Radius * sweep / 17.0;
                    doc.Regenerate();
                    // The arc is centred on the origin and runs from angle 0 to the sweep,
                    // counter-clockwise, with the radius on the run's centre line.
                    StairsRun run = StairsRun.CreateSpiralRun(doc, stairId,
                        XYZ.Zero, Radius, 0, sweep, false, StairsRunJustification.Center);
                    run.ActualRunWidth = RunWidth;
                    doc.Regenerate();
                    // If the run did not come out with 18 risers, its top is pinned to the upper
                    // level's height.
                    if (run.ActualRisersNumber != Risers)
                        run.TopElevation = Height;
                }, failures);
                // The stair is fetched again after the scope commits instead of reusing the
                // reference from inside it.
                scope.Commit(failures);
                return (Stairs)doc.GetElement(stairId);
            }
        }

        private static View3D FinishModel(Document doc, Stairs stair, IFailuresPreprocessor failures)
        {
            View3D view = null;
            Edit(doc, "旋转楼梯三维视图", () =>
            {
                // A tread railing is added only when the stair has none, using the first railing
                // type. First throws if the project has no railing type.
                if (stair.GetAssociatedRailings().Count == 0)
                {
                    var type = new FilteredElementCollector(doc).OfClass(typeof(RailingType))
                        .Cast<RailingType>().First();
                    Railing.Create(doc, stair.Id, type.Id, RailingPlacementPosition.Treads);
                }
                var viewType = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>().First(v => v.ViewFamily == ViewFamily.ThreeDimensional);
                view = View3D.CreateIsometric(doc, viewType.Id);
                // Picks a name no existing view uses, compared case-insensitively: the base name,
                // then the base name followed by 2, 3 and so on.
                string use = "旋转楼梯·轴测"; int i = 2;
                var names = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(View))
                    .Cast<View>().Select(v => v.Name), StringComparer.OrdinalIgnoreCase);
                while (names.Contains(use)) use = "旋转楼梯·轴测 " + (i++);
                view.Name = use;
                // Removing the view template lets the detail level, display style and hidden
                // categories set below take effect.
                view.ViewTemplateId = ElementId.InvalidElementId;
                view.DetailLevel = ViewDetailLevel.Fine;
                view.DisplayStyle = DisplayStyle.ShadingWithEdges;
                // d is the viewing direction from the eye at (11, -17, 13) ft, pointing toward -x,
                // +y and downward. right is d × Z, and up is right × d, which is perpendicular to
                // d and points upward.
                XYZ d = new XYZ(-0.65, 1, -0.57).Normalize();
                XYZ right = d.CrossProduct(XYZ.BasisZ).Normalize();
                view.SetOrientation(new ViewOrientation3D(new XYZ(11, -17, 13),
                    right.CrossProduct(d), d));
                // ±7 ft in plan covers the 1000 mm radius plus half the 1100 mm width (about 5.1
                // ft). The height range of -1.4 to 15 ft covers the 9.84 ft rise and the railing.
                view.SetSectionBox(new BoundingBoxXYZ { Min = new XYZ(-7, -7, -1.4), Max = new XYZ(7, 7, 15) });
                var hiddenCategories = new[]
                {
                    BuiltInCategory.OST_Levels,
                    BuiltInCategory.OST_Grids,
                    BuiltInCategory.OST_SectionBox
                };
                foreach (var builtIn in hiddenCategories)
                {
                    Category category = Category.GetCategory(doc, builtIn);
                    if (category != null && view.CanCategoryBeHidden(category.Id))
                        view.SetCategoryHidden(category.Id, true);
                }
                // ReadModel later checks that this view is the starting view of the reopened file.
                StartingViewSettings.GetStartingViewSettings(doc).ViewId = view.Id;
            }, failures);
            return view;
        }

        /// <summary>
        /// Candidates in order are the China template for a Simplified Chinese UI, the generic
        /// metric template in the UI language, the default template and the English generic metric
        /// one. Missing files and case-insensitive duplicates are skipped.
        /// </summary>
        private static Document NewProject(Application app)
        {
            var commonTemplates = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData),
                "Autodesk", "RVT 2020", "Templates");
            string language;
            var templates = new List<string>();
            if (app.Language == LanguageType.Chinese_Simplified)
                templates.Add(Path.Combine(commonTemplates, "China", "DefaultCHSCHS.rte"));
            if (TemplateLanguages.TryGetValue(app.Language, out language))
                templates.Add(Path.Combine(commonTemplates, "Generic", "Default_M_" + language + ".rte"));
            templates.Add(app.DefaultProjectTemplate);
            templates.Add(Path.Combine(commonTemplates, "Generic", "Default_M_ENU.rte"));
            foreach (string candidate in templates.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                Document doc;
                try { doc = app.NewProjectDocument(candidate); }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException) { continue; }
                // A project is kept only if it has both a stair type and a railing type. Otherwise
                // it is closed and the next candidate is tried, with a blank imperial project as
                // the last resort.
                if (new FilteredElementCollector(doc).OfClass(typeof(StairsType)).FirstElementId()
                        != ElementId.InvalidElementId
                    && new FilteredElementCollector(doc).OfClass(typeof(RailingType)).FirstElementId()
                        != ElementId.InvalidElementId)
                    return doc;
                CloseProject(doc);
            }
            return app.NewProjectDocument(UnitSystem.Imperial);
        }

        private static void CloseProject(Document doc)
        {
            // Closes without saving, and a false result becomes an exception.
            if (!doc.Close(false))
                throw new InvalidOperationException("Revit could not close the temporary stair project.");
        }

        /// <summary>
        /// Works on the project reopened from disk. It throws unless the stair exists with exactly
        /// one run and the created view is the starting view.
        /// </summary>
        private static Dictionary<string, object> ReadModel(Document saved,
            ElementId stairId, ElementId viewId)
        {
            var stair = saved.GetElement(stairId) as Stairs;
            if (stair == null || stair.GetStairsRuns().Count != 1
                || StartingViewSettings.GetStartingViewSettings(saved).ViewId != viewId)
                throw new InvalidOperationException("The saved project is missing its stair run or starting view.");
            var run = (StairsRun)saved.GetElement(stair.GetStairsRuns().Single());
            double sweep;
            using (CurveLoop path = run.GetStairsPath())
            {
                var arcs = path.OfType<Arc>().ToList();
                // Each arc turns through Length / Radius radians, so the arcs are summed and
                // converted to degrees. One arc of 5759.6 mm at a 1000 mm radius gives 330.
                sweep = arcs.Sum(a => a.Length / a.Radius) * 180 / Math.PI;
                int railings = stair.GetAssociatedRailings().Count;
                // Lengths must match within 0.001 ft and the sweep within 5 degrees, and at least
                // one railing is required.
                if (arcs.Count == 0 || arcs.Any(a => Math.Abs(a.Radius - Radius) > 0.001)
                    || Math.Abs(sweep - 330.0) > 5.0
                    || stair.ActualRisersNumber != Risers || stair.ActualTreadsNumber != 17
                    || Math.Abs(run.TopElevation - Height) > 0.001
                    || Math.Abs(stair.Height - Height) > 0.001
                    || Math.Abs(run.ActualRunWidth - RunWidth) > 0.001
                    || railings < 1)
                    throw new InvalidOperationException("The saved stair geometry or railings do not match the requested design.");
                // Lengths are reported in millimetres, the radius is taken from the first arc, and
                // the sweep is rounded to one decimal.
                return new Dictionary<string, object>
                {
                    { "stair_id", stair.Id.IntegerValue }, { "run_id", run.Id.IntegerValue },
                    { "rises", stair.ActualRisersNumber }, { "treads", stair.ActualTreadsNumber },
                    { "rise_mm", Mm(stair.ActualRiserHeight) }, { "height_mm", Mm(stair.Height) },
                    { "width_mm", Mm(run.ActualRunWidth) }, { "radius_mm", Mm(arcs[0].Radius) },
                    { "sweep_degrees", Math.Round(sweep, 1) }, { "railings", railings }
                };
            }
        }

        public static object CreateProject(UIApplication app, string stem,
            IFailuresPreprocessor failures)
        {
            // The stem must be 1 to 60 ASCII letters, digits, underscores, hyphens or characters
            // in U+3400–U+9FFF, with \z rejecting a trailing newline. Windows device names such as
            // CON or com1 are refused.
            if (stem == null || !Regex.IsMatch(stem, @"\A[A-Za-z0-9_\u3400-\u9FFF-]{1,60}\z")
                || Regex.IsMatch(stem, @"\A(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])\z",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                throw new ArgumentException("Invalid or reserved file_stem.");
            string documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (string.IsNullOrEmpty(documents))
                throw new IOException("Windows Documents folder is unavailable.");
            string dir = Directory.CreateDirectory(Path.Combine(documents, "Revit MCP", "Models")).FullName;
            string final = Path.Combine(dir, stem + ".rvt");
            if (File.Exists(final) || Directory.Exists(final))
                throw new IOException("Project already exists: " + final);
            // The project is written under a GUID-based temporary name, so the final name appears
            // only after the saved file passes ReadModel.
            string temp = Path.Combine(dir, ".RevitMcp-" + Guid.NewGuid().ToString("N") + ".rvt");
            Dictionary<string, object> model;
            ElementId stairId, viewId;
            try
            {
                Document project = NewProject(app.Application);
                try
                {
                    Stairs stair = MakeStair(project, failures);
                    if (stair == null || stair.ActualRisersNumber != Risers)
                        throw new InvalidOperationException("Unexpected riser count.");
                    View3D view = FinishModel(project, stair, failures);
                    stairId = stair.Id;
                    viewId = view.Id;
                    // The new 3D view becomes the file's preview image.
                    using (var options = new SaveAsOptions
                    {
                        OverwriteExistingFile = false,
                        PreviewViewId = viewId
                    })
                        project.SaveAs(temp, options);
                }
                finally { CloseProject(project); }
                // The saved file is reopened so the checks run against what was actually written.
                Document saved = app.Application.OpenDocumentFile(temp);
                try
                {
                    model = ReadModel(saved, stairId, viewId);
                }
                finally
                {
                    CloseProject(saved);
                }
                // File.Move throws if a file with the final name has appeared since the earlier
                // check.
                File.Move(temp, final);
            }
            finally
            {
                // After a failure the temporary file is removed. After a successful move it no
                // longer exists, so nothing is deleted.
                if (File.Exists(temp))
                    File.Delete(temp);
            }
            model["file"] = final;
            model["opened"] = false;
            // Opening the file in the UI is best effort. The saved file stays in place, and any
            // exception is only recorded in open_error.
            try { model["opened"] = app.OpenAndActivateDocument(final) != null; }
            catch (Exception ex) { model["open_error"] = ex.Message; }
            return model;
        }

        /// <summary>
        /// Maps the UI language to the suffix of the generic metric template name. Languages not
        /// listed skip that candidate.
        /// </summary>
        private static readonly Dictionary<LanguageType, string>
            TemplateLanguages = new Dictionary<LanguageType, string>
        {
            { LanguageType.Chinese_Simplified, "CHS" },
            { LanguageType.Chinese_Traditional, "CHT" },
            { LanguageType.English_USA, "ENU" },
            { LanguageType.English_GB, "ENG" },
            { LanguageType.Czech, "CSY" },
            { LanguageType.German, "DEU" },
            { LanguageType.Spanish, "ESP" },
            { LanguageType.French, "FRA" },
            { LanguageType.Italian, "ITA" },
            { LanguageType.Japanese, "JPN" },
            { LanguageType.Korean, "KOR" },
            { LanguageType.Polish, "PLK" },
            { LanguageType.Brazilian_Portuguese, "PTB" },
            { LanguageType.Russian, "RUS" }
        };
    }
}
