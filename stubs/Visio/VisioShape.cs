// Stand-in for the Visio host program (Microsoft.Office.Interop.Visio): shapes and their ShapeSheet
// (sections, rows, cells), kept in memory. Members marked "Host side" are what a program playing Visio's
// part calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Visio
{
    /// <summary>
    /// Keeps shapes, their sections, rows and cells in memory with no inheritance from masters, so
    /// a shape has only the cells set on it or created when first read, and every fExistsLocally
    /// argument changes nothing. A cell keeps formula text and works out a result only for literal
    /// values. Visio evaluates any formula, including references and units, and recalculates the
    /// cells that depend on it, which never happens in this stub.
    /// </summary>
    public class Shapes : IEnumerable
    {
        private readonly Page _page;
        private readonly Master _master;
        private readonly Shape _parent;
        internal readonly List<Shape> Items = new List<Shape>();

        internal Shapes(Page page, Master master, Shape parent)
        {
            _page = page;
            _master = master;
            _parent = parent;
        }

        public int Count
        {
            get { return Items.Count; }
        }

        // A name, or a position counted from 1.
        public Shape this[object NameUIDOrIndex]
        {
            get
            {
                if (NameUIDOrIndex is string name)
                {
                    Shape shape = Items.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (shape == null)
                    {
                        throw new COMException("Object name not found: " + name);
                    }
                    return shape;
                }
                return Items[Convert.ToInt32(NameUIDOrIndex) - 1];
            }
        }

        public IndexedProperty<object, Shape> ItemU
        {
            get { return new IndexedProperty<object, Shape>(index => this[index], null); }
        }

        public Shape get_ItemU(object NameUIDOrIndex)
        {
            return this[NameUIDOrIndex];
        }

        // Also finds shapes inside groups.
        public Shape get_ItemFromID(int nID)
        {
            Shape shape = Find(Items, nID);
            if (shape == null)
            {
                throw new COMException("Invalid sheet identifier: " + nID);
            }
            return shape;
        }

        private static Shape Find(IEnumerable<Shape> shapes, int id)
        {
            foreach (Shape shape in shapes)
            {
                if (shape.ID == id)
                {
                    return shape;
                }
                Shape inner = Find(shape.Shapes.Items, id);
                if (inner != null)
                {
                    return inner;
                }
            }
            return null;
        }

        // A copy of the shape in this collection, named baseName, or baseName.ID if that name is taken.
        internal Shape AddCopy(Shape source, string baseName)
        {
            Shape shape = source.CopyTo(_page, _master, _parent, false);
            shape.Name = Items.Any(s => string.Equals(s.Name, baseName, StringComparison.OrdinalIgnoreCase))
                             ? baseName + "." + shape.ID
                             : baseName;
            Items.Add(shape);
            return shape;
        }

        internal Shape AddRectangle(double x1, double y1, double x2, double y2)
        {
            // Only the pin, width and height cells are set. Visio's DrawRectangle also writes a
            // Geometry section holding the rectangle's corners, which a shape made here does not
            // have.
            var shape = new Shape(_page, _master, _parent, Shape.NewId(_page, _master));
            shape.Name = "Sheet." + shape.ID;
            shape.get_CellsU("PinX").ResultIU = (x1 + x2) / 2;
            shape.get_CellsU("PinY").ResultIU = (y1 + y2) / 2;
            shape.get_CellsU("Width").ResultIU = Math.Abs(x2 - x1);
            shape.get_CellsU("Height").ResultIU = Math.Abs(y2 - y1);
            Items.Add(shape);
            return shape;
        }

        public IEnumerator GetEnumerator()
        {
            return Items.ToList().GetEnumerator();
        }
    }

    public class Shape
    {
        // Sections whose rows are added by name; the prefix names them in CellsU, and the column is the
        // cell that "Prefix.RowName" stands for.
        private static readonly Dictionary<string, short[]> RowSections = new Dictionary<string, short[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "Connections", new short[] { 7, 0 } },
            { "Actions", new short[] { (short) VisSectionIndices.visSectionAction, (short) VisCellIndices.visActionAction } },
            { "User", new short[] { (short) VisSectionIndices.visSectionUser, (short) VisCellIndices.visUserValue } },
            { "Prop", new short[] { (short) VisSectionIndices.visSectionProp, (short) VisCellIndices.visCustPropsValue } },
            { "SmartTags", new short[] { (short) VisSectionIndices.visSectionSmartTag, (short) VisCellIndices.visSmartTagXTrigger } }
        };

        // Cells of the transform row (section 1, row 1), by column.
        private static readonly Dictionary<string, short> TransformCells = new Dictionary<string, short>(StringComparer.OrdinalIgnoreCase)
        {
            { "PinX", 0 }, { "PinY", 1 }, { "Width", 2 }, { "Height", 3 }, { "LocPinX", 4 }, { "LocPinY", 5 }, { "Angle", 6 }
        };

        private readonly Page _page;
        private readonly Master _master;
        private readonly Document _document;
        private readonly Dictionary<short, Section> _sections = new Dictionary<short, Section>();
        private readonly Dictionary<string, Cell> _namedCells = new Dictionary<string, Cell>(StringComparer.OrdinalIgnoreCase);
        private ContainerProperties _containerProperties;
        internal readonly List<string> LayerNames = new List<string>();

        // The document sheet.
        internal Shape(Document document)
        {
            _document = document;
            Shapes = new Shapes(null, null, this);
            Characters = new Characters();
            Name = "TheDoc";
        }

        internal Shape(Page page, Master master, Shape parent, int id)
        {
            _page = page;
            _master = master;
            Parent = parent;
            ID = id;
            Shapes = new Shapes(page, master, this);
            Characters = new Characters();
            Name = "Sheet." + id;
        }

        internal static int NewId(Page page, Master master)
        {
            return page != null ? page.NewShapeId() : master.NewShapeId();
        }

        internal Shape Parent { get; }

        public Application Application
        {
            get { return Document.Application; }
        }

        public Document Document
        {
            get { return _page != null ? _page.Document : _master != null ? _master.Document : _document; }
        }

        public Page ContainingPage
        {
            get { return _page; }
        }

        public Master ContainingMaster
        {
            get { return _master; }
        }

        public int ContainingPageID
        {
            get { return _page == null ? -1 : _page.ID; }
        }

        // The master this shape was dropped from.
        public Master Master { get; internal set; }

        public Shapes Shapes { get; }

        public Characters Characters { get; private set; }

        // Only shapes whose User.msvStructureType is "Container" have container properties.
        public ContainerProperties ContainerProperties
        {
            get
            {
                if (!IsContainer)
                {
                    return null;
                }
                return _containerProperties ?? (_containerProperties = new ContainerProperties(this));
            }
        }

        private bool IsContainer
        {
            get
            {
                Cell cell = FindCell("User.msvStructureType", true, false);
                return cell != null && string.Equals(cell.get_ResultStrU(""), "Container", StringComparison.OrdinalIgnoreCase);
            }
        }

        public string Name { get; set; }

        public int ID { get; }

        public short OneD { get; set; }

        // The IDs of the containers on the page that hold this shape.
        public Array MemberOfContainers
        {
            get
            {
                if (_page == null)
                {
                    return new int[0];
                }
                return _page.Shapes.Items.Where(s => s._containerProperties != null && s._containerProperties.Members.Contains(this))
                            .Select(s => s.ID).ToArray();
            }
        }

        public IndexedProperty<string, Cell> CellsU
        {
            get { return new IndexedProperty<string, Cell>(name => GetCell(name, true), null); }
        }

        public Cell get_CellsU(string localeIndependentCellName)
        {
            return GetCell(localeIndependentCellName, true);
        }

        public Cell get_Cells(string localeSpecificCellName)
        {
            return GetCell(localeSpecificCellName, false);
        }

        public Cell this[string cellName]
        {
            get { return GetCell(cellName, true); }
        }

        public IndexedProperty<short, short, short, Cell> CellsSRC
        {
            get { return new IndexedProperty<short, short, short, Cell>(get_CellsSRC); }
        }

        // Rows of the named-row sections must exist; other sections and rows are there whenever asked for.
        public Cell get_CellsSRC(short Section, short Row, short Column)
        {
            // Unlike Visio, which raises an error for a section or row that is not there, this
            // stub creates sections outside the named-row ones on demand. It pads their rows with
            // unnamed empty rows up to the index asked for.
            bool rowSection = RowSections.Values.Any(v => v[0] == Section);
            Section section;
            if (!_sections.TryGetValue(Section, out section))
            {
                if (rowSection)
                {
                    throw new COMException("Section does not exist: " + Section);
                }
                section = AddSectionObject(Section);
            }
            if (Row >= section.Rows.Count)
            {
                if (rowSection)
                {
                    throw new COMException("Row does not exist: " + Row);
                }
                while (section.Rows.Count <= Row)
                {
                    section.Rows.Add(new SheetRow(""));
                }
            }
            return section.Rows[Row].GetCell(section, Column);
        }

        public IndexedProperty<string, short, short> CellExistsU
        {
            get { return new IndexedProperty<string, short, short>(get_CellExistsU); }
        }

        public short get_CellExistsU(string localeIndependentCellName, short fExistsLocally)
        {
            // A cell outside the named-row sections and the transform row counts as present here
            // only after something has fetched it through CellsU or Cells. Visio reports every
            // built-in cell of a shape as existing.
            return (short) (FindCell(localeIndependentCellName, true, false) != null ? -1 : 0);
        }

        public short get_SectionExists(short Section, short fExistsLocally)
        {
            return (short) (_sections.ContainsKey(Section) ? -1 : 0);
        }

        public short get_RowCount(short Section)
        {
            Section section;
            return (short) (_sections.TryGetValue(Section, out section) ? section.Rows.Count : 0);
        }

        public short AddSection(short Section)
        {
            if (!_sections.ContainsKey(Section))
            {
                AddSectionObject(Section);
            }
            return Section;
        }

        public short AddNamedRow(short Section, string RowName, short RowTag)
        {
            AddSection(Section);
            Section section = _sections[Section];
            // RowTag is ignored in this stub. In Visio it sets the row type in sections that allow
            // more than one type.
            section.Rows.Add(new SheetRow(RowName));
            return (short) (section.Rows.Count - 1);
        }

        // From the pin, width and height; the pin is taken to be at the centre.
        public void BoundingBox(short Flags, out double lpr8Left, out double lpr8Bottom, out double lpr8Right, out double lpr8Top)
        {
            // Flags are ignored, and LocPinX, LocPinY and Angle are not read, so a rotated shape
            // gives an unrotated box centred on its pin. For example, PinX 4 and Width 2 give Left
            // 3 and Right 5. Visio uses the flags and the shape's rotated geometry.
            double pinX = get_CellsU("PinX").ResultIU;
            double pinY = get_CellsU("PinY").ResultIU;
            double width = get_CellsU("Width").ResultIU;
            double height = get_CellsU("Height").ResultIU;
            lpr8Left = pinX - width / 2;
            lpr8Right = pinX + width / 2;
            lpr8Bottom = pinY - height / 2;
            lpr8Top = pinY + height / 2;
        }

        public void VisualBoundingBox(short Flags, out double lpr8Left, out double lpr8Bottom, out double lpr8Right, out double lpr8Top)
        {
            BoundingBox(Flags, out lpr8Left, out lpr8Bottom, out lpr8Right, out lpr8Top);
        }

        // Categories are the ';'-separated list in User.msvShapeCategories.
        public bool HasCategory(string Category)
        {
            Cell cell = FindCell("User.msvShapeCategories", true, false);
            return cell != null && cell.get_ResultStrU("").Split(';').Any(c => string.Equals(c.Trim(), Category, StringComparison.OrdinalIgnoreCase));
        }

        // Swaps the begin and end points (section 1, row 4: BeginX, BeginY, EndX, EndY).
        public void SwapEnds()
        {
            for (short column = 0; column < 2; column++)
            {
                Cell begin = get_CellsSRC(1, 4, column);
                Cell end = get_CellsSRC(1, 4, (short) (column + 2));
                string formula = begin.FormulaU;
                begin.FormulaU = end.FormulaU;
                end.FormulaU = formula;
            }
        }

        public Shape Duplicate()
        {
            Shapes shapes = Parent != null ? Parent.Shapes : _page != null ? _page.Shapes : _master.Shapes;
            return shapes.AddCopy(this, Name);
        }

        // Joins every container on the page whose bounding box holds this shape's.
        public void AddToContainers()
        {
            if (_page == null)
            {
                return;
            }
            double left, bottom, right, top;
            BoundingBox(0, out left, out bottom, out right, out top);
            foreach (Shape container in _page.Shapes.Items.Where(s => s != this && s.IsContainer))
            {
                double cLeft, cBottom, cRight, cTop;
                container.BoundingBox(0, out cLeft, out cBottom, out cRight, out cTop);
                if (left >= cLeft && right <= cRight && bottom >= cBottom && top <= cTop)
                {
                    container.ContainerProperties.AddMember(this, VisMemberAddOptions.visMemberAddDoNotExpand);
                }
            }
        }

        // Host side: draws a shape inside this one (a group).
        public Shape DrawRectangle(double x1, double y1, double x2, double y2)
        {
            return Shapes.AddRectangle(x1, y1, x2, y2);
        }

        // A copy with its cells, name, layers and sub-shapes, placed on the page or master given.
        internal Shape CopyTo(Page page, Master master, Shape parent, bool keepIds)
        {
            var copy = new Shape(page, master, parent, keepIds ? ID : NewId(page, master));
            copy.Name = Name;
            copy.Master = Master;
            copy.OneD = OneD;
            copy.LayerNames.AddRange(LayerNames);
            copy.Characters = Characters.Copy();
            CopyCellsTo(copy);
            foreach (Shape shape in Shapes.Items)
            {
                copy.Shapes.Items.Add(shape.CopyTo(page, master, copy, keepIds));
            }
            return copy;
        }

        internal void CopyCellsTo(Shape target)
        {
            foreach (Section section in _sections.Values)
            {
                Section sectionCopy = target.AddSectionObject(section.Index);
                foreach (SheetRow row in section.Rows)
                {
                    sectionCopy.Rows.Add(row.CopyTo(sectionCopy));
                }
            }
            foreach (KeyValuePair<string, Cell> named in _namedCells)
            {
                target._namedCells[named.Key] = new Cell(null, null) { FormulaU = named.Value.FormulaU };
            }
        }

        private Section AddSectionObject(short index)
        {
            var section = new Section(index);
            _sections[index] = section;
            return section;
        }

        private Cell GetCell(string name, bool universal)
        {
            Cell cell = FindCell(name, universal, true);
            if (cell == null)
            {
                throw new COMException("Cell does not exist: " + name);
            }
            return cell;
        }

        // "Prefix.RowName" finds a named row; other names are cells of their own, made when first asked for.
        private Cell FindCell(string name, bool universal, bool create)
        {
            int dot = name.IndexOf('.');
            short[] rowSection;
            if (dot > 0 && RowSections.TryGetValue(name.Substring(0, dot), out rowSection))
            {
                Section section;
                if (!_sections.TryGetValue(rowSection[0], out section))
                {
                    return null;
                }
                string rowName = name.Substring(dot + 1);
                SheetRow row = section.Rows.FirstOrDefault(r => string.Equals(universal ? r.NameU : r.Name, rowName, StringComparison.OrdinalIgnoreCase));
                return row == null ? null : row.GetCell(section, rowSection[1]);
            }
            short column;
            if (TransformCells.TryGetValue(name, out column))
            {
                return get_CellsSRC(1, 1, column);
            }
            Cell cell;
            if (!_namedCells.TryGetValue(name, out cell) && create)
            {
                cell = new Cell(null, null);
                _namedCells[name] = cell;
            }
            return cell;
        }
    }

    public class Section
    {
        internal readonly List<SheetRow> Rows = new List<SheetRow>();

        internal Section(short index)
        {
            Index = index;
        }

        internal short Index { get; }
    }

    internal class SheetRow
    {
        private readonly Dictionary<short, Cell> _cells = new Dictionary<short, Cell>();

        internal SheetRow(string name)
        {
            Name = name;
            NameU = name;
        }

        internal string Name { get; set; }

        internal string NameU { get; set; }

        internal Cell GetCell(Section section, short column)
        {
            Cell cell;
            if (!_cells.TryGetValue(column, out cell))
            {
                cell = new Cell(section, this);
                _cells[column] = cell;
            }
            return cell;
        }

        internal SheetRow CopyTo(Section section)
        {
            var copy = new SheetRow(Name) { NameU = NameU };
            foreach (KeyValuePair<short, Cell> cell in _cells)
            {
                copy.GetCell(section, cell.Key).FormulaU = cell.Value.FormulaU;
            }
            return copy;
        }
    }

    // A cell keeps the formula written to it. Its result is worked out for plain formulas only: a number
    // (a unit after it is not converted), TRUE or FALSE, a quoted string, or GUARD(...) or DATETIME(...)
    // around one of those; any other formula gives 0 and "". GUARD does not protect the cell here.
    public class Cell
    {
        private readonly SheetRow _row;
        private string _formula = "";

        internal Cell(Section section, SheetRow row)
        {
            Section = section;
            _row = row;
        }

        public Section Section { get; }

        public short Row
        {
            get { return (short) (Section == null ? -1 : Section.Rows.IndexOf(_row)); }
        }

        public string RowName
        {
            get { return _row == null ? "" : _row.Name; }
            set { _row.Name = value; }
        }

        public string RowNameU
        {
            get { return _row == null ? "" : _row.NameU; }
            set { _row.NameU = value; }
        }

        public string FormulaU
        {
            get { return _formula; }
            // Any text is stored as the formula. Visio raises an error for a formula it cannot
            // parse.
            set { _formula = value ?? ""; }
        }

        public string FormulaForceU
        {
            set { _formula = value ?? ""; }
        }

        public double ResultIU
        {
            get
            {
                object result = Evaluate(_formula);
                if (result is double number)
                {
                    return number;
                }
                if (result is bool flag)
                {
                    return flag ? 1 : 0;
                }
                double parsed;
                if (result is string text && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                {
                    return parsed;
                }
                return 0;
            }
            set { _formula = value.ToString("R", CultureInfo.InvariantCulture); }
        }

        public IndexedProperty<object, string> ResultStr
        {
            get { return new IndexedProperty<object, string>(units => get_ResultStrU(units), null); }
        }

        // Units are not applied.
        public string get_ResultStrU(object UnitsNameOrCode)
        {
            object result = Evaluate(_formula);
            if (result is double number)
            {
                return number.ToString(CultureInfo.InvariantCulture);
            }
            if (result is bool flag)
            {
                return flag ? "TRUE" : "FALSE";
            }
            return result as string ?? "";
        }

        private static object Evaluate(string formula)
        {
            string f = formula.Trim();
            if (f.StartsWith("="))
            {
                f = f.Substring(1).Trim();
            }
            int open = f.IndexOf('(');
            while (open > 0 && f.EndsWith(")"))
            {
                string function = f.Substring(0, open).Trim();
                if (!function.Equals("GUARD", StringComparison.OrdinalIgnoreCase) && !function.Equals("DATETIME", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
                f = f.Substring(open + 1, f.Length - open - 2).Trim();
                open = f.IndexOf('(');
            }
            if (f.Length >= 2 && f.StartsWith("\"") && f.EndsWith("\""))
            {
                return f.Substring(1, f.Length - 2).Replace("\"\"", "\"");
            }
            if (f.Equals("TRUE", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (f.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            string[] parts = f.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            double number;
            if (parts.Length > 0 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out number) &&
                (parts.Length == 1 || parts[1].Trim().All(char.IsLetter)))
            {
                return number;
            }
            return null;
        }
    }

    public class Characters
    {
        private string _fieldFormula;

        internal Characters()
        {
        }

        // Whether the text is a field.
        public short IsField
        {
            get { return (short) (_fieldFormula != null ? -1 : 0); }
        }

        public void Delete()
        {
            _fieldFormula = null;
        }

        public void AddCustomField(string Formula, short Format)
        {
            // Format is ignored and no text is stored. Visio inserts the field into the shape's
            // text in the format given.
            _fieldFormula = Formula;
        }

        internal Characters Copy()
        {
            return new Characters { _fieldFormula = _fieldFormula };
        }
    }

    public class ContainerProperties
    {
        internal readonly List<Shape> Members = new List<Shape>();
        private readonly Shape _container;

        internal ContainerProperties(Shape container)
        {
            _container = container;
        }

        // A shape, or the shapes of a selection.
        public void AddMember(object pObjectToAdd, VisMemberAddOptions AddOptions)
        {
            // AddOptions are ignored, so the container never grows to fit a new member. Visio's
            // containers grow unless visMemberAddDoNotExpand is given.
            IEnumerable<Shape> shapes = pObjectToAdd is Selection selection ? selection.Cast<Shape>() : new[] { (Shape) pObjectToAdd };
            foreach (Shape shape in shapes)
            {
                if (!Members.Contains(shape))
                {
                    Members.Add(shape);
                }
            }
        }

        // Removes the container shape; its members stay where they are.
        public void Disband()
        {
            Members.Clear();
            (_container.Parent != null ? _container.Parent.Shapes : _container.ContainingPage.Shapes).Items.Remove(_container);
        }
    }

    // The C# form of an indexed property: x.Name[index].
    public class IndexedProperty<TIndex, TValue>
    {
        private readonly Func<TIndex, TValue> _get;
        private readonly Action<TIndex, TValue> _set;

        internal IndexedProperty(Func<TIndex, TValue> get, Action<TIndex, TValue> set)
        {
            _get = get;
            _set = set;
        }

        public TValue this[TIndex index]
        {
            get { return _get(index); }
            set { _set(index, value); }
        }
    }

    public class IndexedProperty<TIndex1, TIndex2, TValue>
    {
        private readonly Func<TIndex1, TIndex2, TValue> _get;

        internal IndexedProperty(Func<TIndex1, TIndex2, TValue> get)
        {
            _get = get;
        }

        public TValue this[TIndex1 index1, TIndex2 index2]
        {
            get { return _get(index1, index2); }
        }
    }

    public class IndexedProperty<TIndex1, TIndex2, TIndex3, TValue>
    {
        private readonly Func<TIndex1, TIndex2, TIndex3, TValue> _get;

        internal IndexedProperty(Func<TIndex1, TIndex2, TIndex3, TValue> get)
        {
            _get = get;
        }

        public TValue this[TIndex1 index1, TIndex2 index2, TIndex3 index3]
        {
            get { return _get(index1, index2, index3); }
        }
    }
}
