// Stand-in for the eDocument forms engine (eDocument.Viewer): the repeating containers, panels
// (a group of fields repeated as rows) and grids (a table with a row template). The model keeps a
// container's row ids, separated by ';', as the container's own value; each row is then the
// container identificator of the fields in it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using eDocument.Core.Model;

namespace eDocument.Controls
{
    /// <summary>The rows a panel or a grid has in a model.</summary>
    internal static class Rows
    {
        public static string[] Ids(InputField container, ICoreModel model, int minRows)
        {
            var stored = (model.GetValue(container.OuterGuid, null) ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (stored.Length > 0) return stored;
            return Enumerable.Range(1, Math.Max(minRows, 1)).Select(i => container.OuterGuid + "_" + i.ToString(CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>
        /// Adds a row at the end ("add"; its id is the container's id and a number no row had), deletes the row
        /// ("delete", its values too) or moves it one place ("up", "down"), within MinRows and MaxRows.
        /// </summary>
        public static void Change(InputField container, ICoreModel model, int minRows, int maxRows, IEnumerable<Field> fields, string command, string rowId)
        {
            var ids = Ids(container, model, minRows).ToList();
            var at = ids.IndexOf(rowId);
            if (command == "add" && ids.Count < maxRows)
            {
                var last = ids.Select(id => id.Substring(id.LastIndexOf('_') + 1)).Select(n => { int i; return int.TryParse(n, out i) ? i : 0; }).DefaultIfEmpty(0).Max();
                ids.Add(container.OuterGuid + "_" + (last + 1).ToString(CultureInfo.InvariantCulture));
            }
            else if (command == "delete" && at >= 0 && ids.Count > minRows)
            {
                foreach (var input in fields.OfType<IInput>()) input.SetStringValue(null, model, new FieldIdentificator(rowId));
                ids.RemoveAt(at);
            }
            else if ((command == "up" && at > 0) || (command == "down" && at >= 0 && at < ids.Count - 1))
            {
                var other = command == "up" ? at - 1 : at + 1;
                ids[at] = ids[other];
                ids[other] = rowId;
            }
            model.SetValue(container.OuterGuid, null, string.Join(";", ids));
        }
    }

    [Serializable]
    public class PanelRowInstance : IFieldIdentificator
    {
        public PanelRowInstance(Panel panel, string id)
        {
            Panel = panel;
            OuterGuid = id;
        }

        public Panel Panel { get; private set; }

        public string OuterGuid { get; private set; }

        public bool IsEmpty(ICoreModel model, IFieldIdentificator container)
        {
            return Panel.GetFields().OfType<IInput>().All(f => f.IsEmpty(model, this));
        }
    }

    /// <summary>A group of fields that the user can repeat (MinRows to MaxRows times).</summary>
    [Serializable]
    public class Panel : InputField, IFieldContainer
    {
        private List<Field> _fields = new List<Field>();

        public List<Field> Fields
        {
            get { return _fields; }
            set { _fields = value; }
        }

        public bool EnableAdd { get; set; }

        public bool EnableDelete { get; set; }

        public bool ShowPanelTitleOnSummaryPage { get; set; }

        public int MinRows { get; set; }

        public int MaxRows { get; set; }

        public int SpaceBetweenRows { get; set; }

        /// <summary>The rows; a panel of one row (MaxRows 1) has the panel's own id as its row's.</summary>
        public PanelRowInstance[] GetPanelRowInstances(ICoreModel model)
        {
            if (MaxRows <= 1) return new[] { new PanelRowInstance(this, OuterGuid) };
            return Rows.Ids(this, model, MinRows).Select(id => new PanelRowInstance(this, id)).ToArray();
        }

        public int GetPanelRowInstanceCount(ICoreModel model)
        {
            return GetPanelRowInstances(model).Length;
        }

        /// <summary>Adds, deletes or moves a row (Rows.Change).</summary>
        public void ChangeRows(ICoreModel model, string command, string rowId)
        {
            Rows.Change(this, model, MinRows, MaxRows, GetFields(), command, rowId);
        }

        public bool ContainsData(ICoreModel model)
        {
            return GetPanelRowInstances(model).Any(row => !row.IsEmpty(model, null));
        }

        public override bool IsEmpty(ICoreModel model, IFieldIdentificator container = null)
        {
            return !ContainsData(model);
        }

        public IEnumerable<Field> GetFields()
        {
            return Fields ?? Enumerable.Empty<Field>();
        }

        public bool ContainsField(Field field)
        {
            return GetFields().Contains(field);
        }
    }

    [Serializable]
    public class RowColumn
    {
        private bool _visible = true;

        public Field Field { get; set; }

        public bool Visible
        {
            get { return _visible; }
            set { _visible = value; }
        }
    }

    [Serializable]
    public class RowTemplate
    {
        private List<RowColumn> _rowColumns = new List<RowColumn>();

        public List<RowColumn> RowColumns
        {
            get { return _rowColumns; }
            set { _rowColumns = value; }
        }
    }

    /// <summary>A cell of a grid's footer: a field (a sum, say) under one of the columns.</summary>
    [Serializable]
    public class FooterColumn
    {
        public Field Field { get; set; }

        public RowColumn RowColumn { get; set; }
    }

    [Serializable]
    public class FooterRow
    {
        private List<FooterColumn> _footerColumns = new List<FooterColumn>();

        public List<FooterColumn> FooterColumns
        {
            get { return _footerColumns; }
            set { _footerColumns = value; }
        }
    }

    [Serializable]
    public class RowInstance : IFieldIdentificator
    {
        public RowInstance(DataGrid grid, string id)
        {
            Grid = grid;
            RowInstanceID = id;
        }

        public DataGrid Grid { get; private set; }

        public string RowInstanceID { get; private set; }

        public string OuterGuid
        {
            get { return RowInstanceID; }
        }

        public bool IsEmpty(ICoreModel model, IFieldIdentificator container)
        {
            return Grid.RowTemplate.RowColumns.Select(c => c.Field).OfType<IInput>().All(f => f.IsEmpty(model, this));
        }
    }

    /// <summary>A table whose rows all have the fields of the row template.</summary>
    [Serializable]
    public class DataGrid : InputField, IFieldContainer
    {
        private RowTemplate _rowTemplate = new RowTemplate();

        public RowTemplate RowTemplate
        {
            get { return _rowTemplate; }
            set { _rowTemplate = value; }
        }

        public FooterRow FooterRow { get; set; }

        public bool EnableAdd { get; set; }

        public bool EnableDelete { get; set; }

        public bool ShowRowNumber { get; set; }

        public int MinRows { get; set; }

        public int MaxRows { get; set; }

        public RowInstance[] GetRowInstances(ICoreModel model)
        {
            return Rows.Ids(this, model, MinRows).Select(id => new RowInstance(this, id)).ToArray();
        }

        public int GetRowInstanceCount(ICoreModel model)
        {
            return Rows.Ids(this, model, MinRows).Length;
        }

        /// <summary>Adds, deletes or moves a row (Rows.Change).</summary>
        public void ChangeRows(ICoreModel model, string command, string rowId)
        {
            Rows.Change(this, model, MinRows, MaxRows, RowTemplate.RowColumns.Select(c => c.Field), command, rowId);
        }

        public RowInstance GetRow(string id, ICoreModel model)
        {
            return GetRowInstances(model).FirstOrDefault(r => r.RowInstanceID == id);
        }

        public int GetNumberOfRowsWithData(ICoreModel model)
        {
            return GetRowInstances(model).Count(r => !r.IsEmpty(model, null));
        }

        /// <summary>Whether the grid has no rows (GetNumberOfRowsWithData tells whether any row has data).</summary>
        public override bool IsEmpty(ICoreModel model, IFieldIdentificator container = null)
        {
            return GetRowInstanceCount(model) == 0;
        }

        public bool ContainsField<T>() where T : Field
        {
            return RowTemplate.RowColumns.Any(c => c.Field is T);
        }

        public bool ContainsField(Field field)
        {
            return RowTemplate.RowColumns.Any(c => c.Field == field) ||
                   (FooterRow != null && FooterRow.FooterColumns.Any(c => c.Field == field));
        }
    }
}
