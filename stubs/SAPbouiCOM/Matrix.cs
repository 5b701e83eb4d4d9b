// Stand-in for the ERP's UI API (SAPbouiCOM): the matrix (grid) item with columns and cells.
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace SAPbouiCOM
{
    /// <summary>
    /// A matrix. Its rows are the records of a DB data source (document lines) or its own rows;
    /// a column bound to a field reads and writes that field of the row's record.
    /// </summary>
    public class Matrix
    {
        private readonly List<Dictionary<string, string>> ownRows = new List<Dictionary<string, string>>();

        internal Matrix(Item item)
        {
            Item = item;
            Columns = new Columns(this);
        }

        public Item Item { get; }
        public Columns Columns { get; }

        /// <summary>Table of the DB data source whose records are the rows (null: own rows).</summary>
        internal string SourceTable;

        internal List<Dictionary<string, string>> Rows =>
            SourceTable == null ? ownRows : Item.Form.DataSources.DBDataSources.Item(SourceTable).Records;

        internal DBDataSource Source => SourceTable == null ? null : Item.Form.DataSources.DBDataSources.Item(SourceTable);

        public int RowCount => Rows.Count;
        public int VisualRowCount => Rows.Count;

        internal int FocusRow;
        internal int FocusColumn;

        internal Dictionary<string, string> AddRow()
        {
            if (SourceTable != null)
                return Source.AddBlank();
            var r = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            ownRows.Add(r);
            return r;
        }

        /// <summary>
        /// Position is ignored and the rows are always appended at the end, whereas in the SAP
        /// Business One UI API a Position other than -1 inserts the new rows at that place.
        /// </summary>
        public void AddRow(int RowCount = 1, int Position = -1)
        {
            for (int i = 0; i < RowCount; i++)
                AddRow();
        }

        public void Clear()
        {
            Rows.Clear();
        }

        /// <summary>Deletes a row (1-based); the rows after it move up.</summary>
        public void DeleteRow(int Row)
        {
            CheckRow(Row);
            Rows.RemoveAt(Row - 1);
            Item.Form.Logic.MatrixChanged(this, null, Row);
        }

        public void SetCellFocus(int Row, int ColumnIndex)
        {
            CheckRow(Row);
            if (ColumnIndex < 0 || ColumnIndex >= Columns.Count)
                throw new ArgumentOutOfRangeException(nameof(ColumnIndex), "Column index out of range");
            FocusRow = Row;
            FocusColumn = ColumnIndex;
        }

        internal void CheckRow(int row)
        {
            if (row < 1 || row > Rows.Count)
                throw new ArgumentOutOfRangeException(nameof(row), "Row - Invalid row: " + row);
        }

        internal string GetCell(Column c, int row)
        {
            CheckRow(row);
            if (c.UniqueID == "0")
                return row.ToString();
            return Rows[row - 1].TryGetValue(c.Key, out var v) ? v : "";
        }

        internal void SetCell(Column c, int row, string value)
        {
            CheckRow(row);
            if (!c.Editable || !Item.Enabled)
                throw new Exception("Form - Item is not editable: " + Item.UniqueID + "/" + c.UniqueID);
            SetCellRaw(c, row, value);
            Item.Form.Logic.MatrixChanged(this, c, row);
        }

        internal void SetCellRaw(Column c, int row, string value)
        {
            Rows[row - 1][c.Key] = c.Numeric ? Host.NormalizeNumber(value) : (value ?? "");
        }

        /// <summary>
        /// The matrix as XML: Matrix/Rows/Row/Columns/Column with ID and Value for every column
        /// (column "0" is the row number).
        /// </summary>
        public string SerializeAsXML(BoMatrixXmlSelect XmlSelect)
        {
            var sb = new StringBuilder();
            var settings = new XmlWriterSettings { OmitXmlDeclaration = true };
            using (var w = XmlWriter.Create(sb, settings))
            {
                w.WriteStartElement("Matrix");
                w.WriteElementString("UniqueID", Item.UniqueID);
                w.WriteStartElement("ColumnsInfo");
                foreach (var c in Columns.List)
                {
                    if (XmlSelect == BoMatrixXmlSelect.mxs_VisibleOnly && !c.Visible)
                        continue;
                    w.WriteStartElement("ColumnInfo");
                    w.WriteElementString("UniqueID", c.UniqueID);
                    w.WriteElementString("Title", c.Title);
                    w.WriteElementString("Visible", c.Visible ? "1" : "0");
                    w.WriteElementString("Editable", c.Editable ? "1" : "0");
                    w.WriteEndElement();
                }
                w.WriteEndElement();
                w.WriteStartElement("Rows");
                for (int r = 1; r <= Rows.Count; r++)
                {
                    w.WriteStartElement("Row");
                    w.WriteStartElement("Columns");
                    foreach (var c in Columns.List)
                    {
                        if (XmlSelect == BoMatrixXmlSelect.mxs_VisibleOnly && !c.Visible)
                            continue;
                        w.WriteStartElement("Column");
                        w.WriteElementString("ID", c.UniqueID);
                        w.WriteElementString("Value", GetCell(c, r));
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                    w.WriteEndElement();
                }
                w.WriteEndElement();
                w.WriteEndElement();
            }
            return sb.ToString();
        }
    }

    public class Columns
    {
        private readonly Matrix matrix;
        internal readonly List<Column> List = new List<Column>();

        internal Columns(Matrix matrix)
        {
            this.matrix = matrix;
        }

        public int Count => List.Count;

        /// <summary>A column by UID or 0-based index; unknown ones throw, as in the ERP.</summary>
        public Column Item(object Index)
        {
            if (Index is int i)
            {
                if (i < 0 || i >= List.Count)
                    throw new ArgumentOutOfRangeException(nameof(Index), "Column index out of range");
                return List[i];
            }
            string uid = Convert.ToString(Index);
            foreach (var c in List)
                if (c.UniqueID == uid)
                    return c;
            throw new Exception("Column - Invalid column: " + uid + " (matrix " + matrix.Item.UniqueID + ")");
        }

        internal bool Exists(string uid)
        {
            foreach (var c in List)
                if (c.UniqueID == uid)
                    return true;
            return false;
        }

        internal Column Add(string uid, ItemKind kind, string alias, bool numeric)
        {
            var c = new Column(matrix, uid, kind, alias, numeric);
            List.Add(c);
            return c;
        }
    }

    public class Column
    {
        internal Column(Matrix matrix, string uid, ItemKind kind, string alias, bool numeric)
        {
            Matrix = matrix;
            UniqueID = uid;
            Kind = kind;
            Alias = alias;
            Numeric = numeric;
            Cells = new Cells(this);
            ValidValues = new ValidValues();
        }

        internal Matrix Matrix { get; }
        internal ItemKind Kind { get; }
        /// <summary>Bound field of the row record, or null for an unbound column.</summary>
        internal string Alias { get; }
        internal bool Numeric { get; }
        internal string Key => Alias ?? "#" + UniqueID;
        internal ValidValues ValidValues { get; }

        public string UniqueID { get; }
        public string Title { get; set; } = "";
        public bool Editable { get; set; } = true;
        public bool Visible { get; set; } = true;
        public Cells Cells { get; }
    }

    public class Cells
    {
        private readonly Column column;

        internal Cells(Column column)
        {
            this.column = column;
        }

        public int Count => column.Matrix.RowCount;

        /// <summary>The cell of a 1-based row; a row outside the matrix throws.</summary>
        public Cell Item(object Index)
        {
            int row = Convert.ToInt32(Index);
            column.Matrix.CheckRow(row);
            return new Cell(column, row);
        }
    }

    public class Cell
    {
        private readonly Column column;
        private readonly int row;

        internal Cell(Column column, int row)
        {
            this.column = column;
            this.row = row;
        }

        public object Specific
        {
            get
            {
                column.Matrix.CheckRow(row);
                switch (column.Kind)
                {
                    case ItemKind.ComboBox: return new ComboBox(column.Matrix.Item, column, row);
                    case ItemKind.CheckBox: return new CheckBox(column.Matrix.Item, column, row);
                    default: return new EditText(column.Matrix.Item, column, row);
                }
            }
        }

        /// <summary>
        /// This only moves the focus to this cell. ClickType is ignored and no event reaches the
        /// form logic, whereas the UI API's Click simulates a user's click and raises the form's
        /// click events.
        /// </summary>
        public void Click(BoCellClickType ClickType = BoCellClickType.ct_Regular)
        {
            column.Matrix.FocusRow = row;
            column.Matrix.FocusColumn = column.Matrix.Columns.List.IndexOf(column);
        }
    }
}
