// Stand-in for Revit 2020's API (RevitAPI.dll): the element kinds that the add-in reads and makes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum WallKind { Unknown = -1, Basic, Curtain, Stacked }
    public enum ViewFamily { Invalid, ThreeDimensional }
    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }
    public enum DisplayStyle { Undefined, Wireframe, HLR, Shading, ShadingWithEdges }

    [Serializable]
    public class Level : Element
    {
        public double Elevation { get; internal set; }
        public double ProjectElevation { get { return Elevation; } }

        public static Level Create(Document document, double elevation)
        {
            int number = new FilteredElementCollector(document).OfClass(typeof(Level)).Count() + 1;
            return document.Add(new Level { category = BuiltInCategory.OST_Levels, Name = "Level " + number, Elevation = elevation });
        }
    }

    [Serializable]
    public class WallType : ElementType
    {
        public WallKind Kind { get; internal set; }
        public double Width { get; internal set; }
    }

    [Serializable]
    public class Wall : Element
    {
        /// <summary>
        /// In this stub offset, flip and structural are ignored and only three parameters are set,
        /// whereas Revit applies the offset, the flip and the structural flag and gives a wall many
        /// more parameters.
        /// </summary>
        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId,
            double height, double offset, bool flip, bool structural)
        {
            Wall wall = document.Add(new Wall
            {
                category = BuiltInCategory.OST_Walls, typeId = wallTypeId, LevelId = levelId,
                Name = document.GetElement(wallTypeId).Name, Location = new LocationCurve { Curve = curve }
            });
            wall.parameters.Add(new Parameter(wall, BuiltInParameter.WALL_USER_HEIGHT_PARAM, "Unconnected Height", height));
            wall.parameters.Add(new Parameter(wall, BuiltInParameter.WALL_BASE_CONSTRAINT, "Base Constraint", levelId));
            wall.parameters.Add(new Parameter(wall, BuiltInParameter.CURVE_ELEM_LENGTH, "Length", curve.Length));
            return wall;
        }
    }

    [Serializable]
    public class DataStorage : Element
    {
        public static DataStorage Create(Document document) { return document.Add(new DataStorage()); }
    }

    [Serializable]
    public class ViewFamilyType : ElementType
    {
        public ViewFamily ViewFamily { get; internal set; }
    }

    [Serializable]
    public class View : Element
    {
        private readonly HashSet<int> hiddenCategories = new HashSet<int>();
        public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;
        public ViewDetailLevel DetailLevel { get; set; }
        public DisplayStyle DisplayStyle { get; set; }
        /// <summary>
        /// This always returns true in this stub, whereas Revit answers false for categories that
        /// the view cannot hide.
        /// </summary>
        public bool CanCategoryBeHidden(ElementId categoryId) { return true; }

        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            if (hide)
                hiddenCategories.Add(categoryId.IntegerValue);
            else
                hiddenCategories.Remove(categoryId.IntegerValue);
        }
    }

    [Serializable]
    public class View3D : View
    {
        public ViewOrientation3D Orientation { get; private set; }
        public BoundingBoxXYZ SectionBox { get; private set; }

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            int number = new FilteredElementCollector(document).OfClass(typeof(View3D)).Count() + 1;
            return document.Add(new View3D { category = BuiltInCategory.OST_Views, typeId = viewFamilyTypeId, Name = "3D View " + number });
        }

        public void SetOrientation(ViewOrientation3D newViewOrientation3D) { Orientation = newViewOrientation3D; }
        public void SetSectionBox(BoundingBoxXYZ boundingBox) { SectionBox = boundingBox; }
    }

    /// <summary>The view a model opens in; its ViewId is saved with the model.</summary>
    [Serializable]
    public class StartingViewSettings : Element
    {
        public ElementId ViewId { get; set; } = ElementId.InvalidElementId;

        public static StartingViewSettings GetStartingViewSettings(Document document)
        {
            return new FilteredElementCollector(document).OfClass(typeof(StartingViewSettings)).Cast<StartingViewSettings>().First();
        }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public enum StairsRunJustification { LeftExterior, Left, Center, Right, RightExterior }
    public enum RailingPlacementPosition { Treads, Stringer }

    [Serializable]
    public class StairsType : ElementType { }

    [Serializable]
    public class RailingType : ElementType { }

    [Serializable]
    public class Stairs : Element
    {
        private ElementId baseLevelId, topLevelId;

        internal static Stairs Create(Document document, ElementId baseLevelId, ElementId topLevelId)
        {
            return document.Add(new Stairs
            {
                category = BuiltInCategory.OST_Stairs, LevelId = baseLevelId, baseLevelId = baseLevelId, topLevelId = topLevelId,
                typeId = new FilteredElementCollector(document).OfClass(typeof(StairsType)).FirstElementId()
            });
        }

        private IEnumerable<StairsRun> Runs
        {
            get { return new FilteredElementCollector(doc).OfClass(typeof(StairsRun)).Cast<StairsRun>().Where(r => r.stairsId == Id); }
        }

        private double Elevation(ElementId levelId) { return ((Level)doc.GetElement(levelId)).ProjectElevation; }

        public int DesiredRisersNumber { get; set; }
        public double ActualTreadDepth { get; set; }
        public double Height { get { return Elevation(topLevelId) - Elevation(baseLevelId); } }
        public int ActualRisersNumber { get { return Runs.Sum(r => r.ActualRisersNumber); } }
        public int ActualTreadsNumber { get { return Runs.Sum(r => r.ActualRisersNumber - 1); } }
        public double ActualRiserHeight { get { return Height / ActualRisersNumber; } }
        public ICollection<ElementId> GetStairsRuns() { return Runs.Select(r => r.Id).ToList(); }

        public ICollection<ElementId> GetAssociatedRailings()
        {
            return new FilteredElementCollector(doc).OfClass(typeof(Railing)).Cast<Railing>()
                .Where(r => r.hostId == Id).Select(r => r.Id).ToList();
        }
    }

    [Serializable]
    public class StairsRun : Element
    {
        internal ElementId stairsId;
        private XYZ center;
        private double radius, startAngle, includedAngle;

        public int ActualRisersNumber { get; private set; }
        public double ActualRunWidth { get; set; }
        public double TopElevation { get; set; }

        /// <summary>A run of the stair's desired riser count, up to the stair's full height.</summary>
        public static StairsRun CreateSpiralRun(Document document, ElementId stairsId, XYZ center, double radius,
            double startAngle, double includedAngle, bool clockwise, StairsRunJustification justification)
        {
            // In this stub clockwise and justification are ignored, whereas Revit uses them to set
            // the run's turning direction and its placement about the path.
            var stairs = (Stairs)document.GetElement(stairsId);
            return document.Add(new StairsRun
            {
                category = BuiltInCategory.OST_StairsRuns, LevelId = stairs.LevelId, stairsId = stairsId,
                center = center, radius = radius, startAngle = startAngle, includedAngle = includedAngle,
                ActualRisersNumber = stairs.DesiredRisersNumber, TopElevation = stairs.Height
            });
        }

        public CurveLoop GetStairsPath() { return new CurveLoop(new Arc(center, radius, startAngle, includedAngle)); }
    }

    [Serializable]
    public class Railing : Element
    {
        internal ElementId hostId;

        public static Railing Create(Document document, ElementId stairsOrRampId, ElementId railingTypeId, RailingPlacementPosition placePosition)
        {
            // In this stub placePosition is ignored, whereas Revit places the railing on the
            // treads or on the stringer as the value says.
            return document.Add(new Railing
            {
                category = BuiltInCategory.OST_StairsRailing, typeId = railingTypeId, hostId = stairsOrRampId,
                LevelId = document.GetElement(stairsOrRampId).LevelId
            });
        }
    }
}
