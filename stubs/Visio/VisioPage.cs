// Stand-in for the Visio host program (Microsoft.Office.Interop.Visio): pages, masters, layers and
// selections, kept in memory. Members marked "Host side" are what a program playing Visio's part calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Visio
{
    public class Pages : IEnumerable
    {
        private readonly Document _document;
        private readonly List<Page> _pages = new List<Page>();
        private int _lastId;

        internal Pages(Document document)
        {
            _document = document;
        }

        public Page Add()
        {
            var page = new Page(_document, ++_lastId, "Page-" + (_pages.Count + 1));
            _pages.Add(page);
            // As in Visio, the active window turns to the added page of its document.
            Window window = _document.Application.ActiveWindow;
            if (window != null && window.Document == _document)
            {
                window.Page = page;
            }
            return page;
        }

        public IEnumerator GetEnumerator()
        {
            return _pages.ToList().GetEnumerator();
        }
    }

    public class Page
    {
        private int _lastShapeId;

        internal Page(Document document, int id, string name)
        {
            Document = document;
            ID = id;
            Name = name;
            Shapes = new Shapes(this, null, null);
            Layers = new Layers();
            PageSheet = new Shape(this, null, null, 0);
        }

        public Application Application
        {
            get { return Document.Application; }
        }

        public Document Document { get; }

        public int ID { get; }

        public string Name { get; set; }

        public Shapes Shapes { get; }

        public Layers Layers { get; }

        public Shape PageSheet { get; }

        internal int NewShapeId()
        {
            return ++_lastShapeId;
        }

        // By master (Data is the Master the shapes were dropped from), by layer (Data is a Layer of this
        // page), all shapes or none. Only the shapes at the top of the page are taken.
        public Selection CreateSelection(VisSelectionTypes SelType, VisSelectMode IterationMode = VisSelectMode.visSelModeSkipSuper, object Data = null)
        {
            // IterationMode is ignored, and any other SelType gives an empty selection, whereas
            // Visio honours the mode and also selects by type, by role and by other kinds.
            IEnumerable<Shape> shapes;
            switch (SelType)
            {
                case VisSelectionTypes.visSelTypeByMaster:
                    shapes = Shapes.Items.Where(s => s.Master != null && s.Master == Data);
                    break;
                case VisSelectionTypes.visSelTypeByLayer:
                    shapes = Shapes.Items.Where(s => s.LayerNames.Contains(((Layer) Data).Name, StringComparer.OrdinalIgnoreCase));
                    break;
                case VisSelectionTypes.visSelTypeAll:
                    shapes = Shapes.Items;
                    break;
                default:
                    shapes = Enumerable.Empty<Shape>();
                    break;
            }
            return new Selection(this, shapes);
        }

        // Drops a copy of the master's shape (or of the shape) with its pin at xPos, yPos.
        public Shape Drop(object ObjectToDrop, double xPos, double yPos)
        {
            Master master = ObjectToDrop as Master;
            Shape source = master != null ? master.Shapes.Items.First() : (Shape) ObjectToDrop;
            Shape shape = Shapes.AddCopy(source, master != null ? master.Name : source.Name);
            if (master != null)
            {
                shape.Master = master;
            }
            foreach (string layerName in shape.LayerNames)
            {
                if (!Layers.Cast<Layer>().Any(l => string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase)))
                {
                    Layers.Add(layerName);
                }
            }
            shape.get_CellsU("PinX").ResultIU = xPos;
            shape.get_CellsU("PinY").ResultIU = yPos;
            return shape;
        }

        // ObjectsToInstance holds masters (or shapes), xyArray an x and a y for each; IDArray gets the
        // new shapes' IDs.
        public short DropMany(ref Array ObjectsToInstance, ref Array xyArray, out Array IDArray)
        {
            var ids = new short[ObjectsToInstance.Length];
            int first = ObjectsToInstance.GetLowerBound(0);
            int firstXy = xyArray.GetLowerBound(0);
            for (int i = 0; i < ids.Length; i++)
            {
                Shape shape = Drop(ObjectsToInstance.GetValue(first + i),
                                   Convert.ToDouble(xyArray.GetValue(firstXy + 2 * i)),
                                   Convert.ToDouble(xyArray.GetValue(firstXy + 2 * i + 1)));
                ids[i] = (short) shape.ID;
            }
            IDArray = ids;
            return (short) ids.Length;
        }

        public short DropManyU(ref Array ObjectsToInstance, ref Array xyArray, out Array IDArray)
        {
            return DropMany(ref ObjectsToInstance, ref xyArray, out IDArray);
        }

        // SID_SRCStream holds four shorts per formula: shape ID, section, row and column.
        public short SetFormulas(ref Array SID_SRCStream, ref Array formulaArray, short Flags)
        {
            // Flags is ignored: every formula is set through FormulaForceU, in universal syntax
            // and over any guard, whereas Visio reads local syntax and leaves guarded cells alone
            // unless visSetUniversalSyntax and visSetBlastGuards are given.
            int count = formulaArray.Length;
            int first = SID_SRCStream.GetLowerBound(0);
            int firstFormula = formulaArray.GetLowerBound(0);
            for (int i = 0; i < count; i++)
            {
                Shape shape = Shapes.get_ItemFromID(Convert.ToInt32(SID_SRCStream.GetValue(first + 4 * i)));
                Cell cell = shape.get_CellsSRC(Convert.ToInt16(SID_SRCStream.GetValue(first + 4 * i + 1)),
                                               Convert.ToInt16(SID_SRCStream.GetValue(first + 4 * i + 2)),
                                               Convert.ToInt16(SID_SRCStream.GetValue(first + 4 * i + 3)));
                cell.FormulaForceU = (string) formulaArray.GetValue(firstFormula + i);
            }
            return (short) count;
        }
    }

    public class Masters : IEnumerable
    {
        private readonly Document _document;
        private readonly List<Master> _masters = new List<Master>();
        private int _lastId;

        internal Masters(Document document)
        {
            _document = document;
        }

        public Master this[object NameUIDOrIndex]
        {
            get
            {
                // A string is matched only against Name, so a master's UniqueID string throws
                // here, unlike Visio, which also accepts it.
                if (NameUIDOrIndex is string name)
                {
                    Master master = _masters.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (master == null)
                    {
                        throw new COMException("Object name not found: " + name);
                    }
                    return master;
                }
                return _masters[Convert.ToInt32(NameUIDOrIndex) - 1];
            }
        }

        // Host side: a new, empty master; give it a Name and draw its shape with DrawRectangle.
        public Master Add()
        {
            var master = new Master(_document, ++_lastId);
            master.Name = "Master." + master.ID;
            _masters.Add(master);
            return master;
        }

        public IEnumerator GetEnumerator()
        {
            return _masters.ToList().GetEnumerator();
        }
    }

    public class Master
    {
        private int _lastShapeId;
        private Master _original;

        internal Master(Document document, int id)
        {
            Document = document;
            ID = id;
            Shapes = new Shapes(null, this, null);
            PageSheet = new Shape(null, this, null, 0);
            Layers = new Layers();
        }

        public Document Document { get; }

        public int ID { get; }

        public string Name { get; set; }

        public Shapes Shapes { get; private set; }

        public Shape PageSheet { get; private set; }

        public Layers Layers { get; }

        internal int NewShapeId()
        {
            return ++_lastShapeId;
        }

        // A copy for editing; Close puts its shapes and page sheet back into this master.
        public Master Open()
        {
            var copy = new Master(Document, ID);
            copy.Name = Name;
            copy._original = this;
            CopyTo(copy);
            return copy;
        }

        public void Close()
        {
            if (_original == null)
            {
                return;
            }
            _original.Shapes = new Shapes(null, _original, null);
            _original.PageSheet = new Shape(null, _original, null, 0);
            CopyTo(_original);
        }

        internal void CopyTo(Master target)
        {
            foreach (Shape shape in Shapes.Items)
            {
                target.Shapes.Items.Add(shape.CopyTo(null, target, null, true));
            }
            PageSheet.CopyCellsTo(target.PageSheet);
            foreach (Layer layer in Layers)
            {
                if (!target.Layers.Cast<Layer>().Any(l => l.Name == layer.Name))
                {
                    target.Layers.Add(layer.Name);
                }
            }
            target._lastShapeId = _lastShapeId;
        }

        // Host side: draws a shape on the master.
        public Shape DrawRectangle(double x1, double y1, double x2, double y2)
        {
            return Shapes.AddRectangle(x1, y1, x2, y2);
        }
    }

    public class Layers : IEnumerable
    {
        private readonly List<Layer> _layers = new List<Layer>();

        internal Layers()
        {
        }

        // Host side (also done by Page.Drop for the layers of the dropped shape).
        public Layer Add(string LayerName)
        {
            var layer = new Layer(LayerName);
            _layers.Add(layer);
            return layer;
        }

        public IEnumerator GetEnumerator()
        {
            return _layers.ToList().GetEnumerator();
        }
    }

    public class Layer
    {
        private readonly Dictionary<int, Cell> _cells = new Dictionary<int, Cell>();

        internal Layer(string name)
        {
            Name = name;
            NameU = name;
            // Cell 4 is Visible and cell 5 Print; a new layer is both.
            this[4].FormulaU = "1";
            this[5].FormulaU = "1";
        }

        public string Name { get; set; }

        public string NameU { get; set; }

        public Cell this[int index]
        {
            get
            {
                Cell cell;
                if (!_cells.TryGetValue(index, out cell))
                {
                    cell = new Cell(null, null);
                    _cells[index] = cell;
                }
                return cell;
            }
        }

        // Host side: puts the shape on this layer.
        public void Add(Shape SheetObject, short fPresMems)
        {
            // fPresMems is ignored and only this shape gets the layer, whereas Visio uses it to
            // decide what happens to the layers of a group's members.
            if (!SheetObject.LayerNames.Contains(Name, StringComparer.OrdinalIgnoreCase))
            {
                SheetObject.LayerNames.Add(Name);
            }
        }
    }

    public class Selection : IEnumerable
    {
        private readonly List<Shape> _shapes;

        internal Selection(Page page, IEnumerable<Shape> shapes)
        {
            ContainingPage = page;
            _shapes = shapes.ToList();
        }

        public int Count
        {
            get { return _shapes.Count; }
        }

        public Shape PrimaryItem
        {
            get { return _shapes.FirstOrDefault(); }
        }

        public Page ContainingPage { get; }

        // 256 deselects all first; then 2 selects the shape and 1 deselects it.
        public void Select(Shape SheetObject, short SelectAction)
        {
            ApplySelect(_shapes, SheetObject, SelectAction);
        }

        internal static void ApplySelect(List<Shape> shapes, Shape shape, short action)
        {
            if ((action & (short) VisSelectArgs.visDeselectAll) != 0)
            {
                shapes.Clear();
            }
            // Any other action in the low byte, such as 3 or 4, changes nothing here, whereas
            // Visio sub-selects or selects all with them.
            switch (action & 0xFF)
            {
                case 1:
                    shapes.Remove(shape);
                    break;
                case (short) VisSelectArgs.visSelect:
                    if (!shapes.Contains(shape))
                    {
                        shapes.Add(shape);
                    }
                    break;
            }
        }

        public void BoundingBox(short Flags, out double lpr8Left, out double lpr8Bottom, out double lpr8Right, out double lpr8Top)
        {
            lpr8Left = lpr8Bottom = lpr8Right = lpr8Top = 0;
            bool first = true;
            foreach (Shape shape in _shapes)
            {
                double left, bottom, right, top;
                shape.BoundingBox(Flags, out left, out bottom, out right, out top);
                lpr8Left = first ? left : Math.Min(lpr8Left, left);
                lpr8Bottom = first ? bottom : Math.Min(lpr8Bottom, bottom);
                lpr8Right = first ? right : Math.Max(lpr8Right, right);
                lpr8Top = first ? top : Math.Max(lpr8Top, top);
                first = false;
            }
        }

        public void AddToContainers()
        {
            foreach (Shape shape in _shapes)
            {
                shape.AddToContainers();
            }
        }

        public IEnumerator GetEnumerator()
        {
            return _shapes.ToList().GetEnumerator();
        }
    }
}
