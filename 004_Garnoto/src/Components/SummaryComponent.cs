/*
 * Builds the summary page. When validation errors exist, it lists them grouped by page: a "page"
 * header when the page changes, "newpage" between pages, and a "pageError" or "field" entry per
 * error. Otherwise it walks every section with its own document iterator and renders a "field"
 * entry per visible input, expanding data grids and panels into their rows. Values reach the view
 * through Set and Unset. _alt alternates per entry and resets at each page header.
 */
using Castle.MonoRail.Framework;
using System;
using eDocument.Controls;
using eDocument.Viewer.Model.Context;
using eDocument.Core.Model;
using eDocument.Core;
using eDocument.DOM;
using System.Text.RegularExpressions;
using eDocument.Core.Services.Service;

namespace Garnoto.Components
{
    [ViewComponentDetails("SummaryComponent", Sections = "page,pageError,field,newpage,checkbox")]
    public class SummaryComponent : ViewerComponent
    {
        /// <summary>
        /// Alternating flag for entry styling; reset at each page header and flipped after every
        /// rendered entry.
        /// </summary>
        private bool _alt;
        /// <summary>
        /// Grid or panel whose rows are being listed, so SetEnabledStatus can combine its enabled
        /// state with each field's; null outside CreateDataGridItems and CreatePanelItems.
        /// </summary>
        private IDisableable _currentContainer;

        public override void Render()
        {
            _alt = false;
            ViewerContext.HasVisitedSummaryPage = true;

            // Handle summary of validation errors
            if (ViewerContext.HasValidationErrors())
            {
                Section previousPage = null;
                foreach (ValidateResult item in ViewerContext.ValidationErrors)
                {
                    // A header is rendered whenever Page differs from the previous error's page.
                    // Errors of one page therefore share a header only when they arrive
                    // consecutively, and a page that reappears later gets a second header.
                    if (item.Page != previousPage)
                    {
                        if (previousPage != null && SupportsSection("newpage"))
                            RenderSection("newpage");
                        previousPage = item.Page;

                        Set("caption", item.Page.SummaryPageCaption);
                        Set("location", item.Page.SectionLocation.ToString());
                        RenderSection("page");

                        _alt = false;
                    }

                    // A validation result without a field is a page-level error and renders
                    // pageError instead of field.
                    bool isPageErrorMessage = (item.Field == null);

                    if (isPageErrorMessage)
                    {
                        Set("value", InsertWbr(item.ErrorMessage));
                        Set("location", item.Page.SectionLocation.ToString());
                        // _alt is a bool, so the bool overload of Set is used and false is stored
                        // as null rather than false.
                        Set("alt", _alt);
                        // Clears help left over from the previous entry before checking whether
                        // this page has help text.
                        Unset("help");

                        if (!string.IsNullOrEmpty(item.Page.HelpText))
                        {
                            Set("help");
                            Set("helptext", item.Page.HelpText);
                            ViewerContext.RegisterClickHelp(item.Page.SectionID, item.Page.HelpText);
                        }

                        RenderSection("pageError");
                    }
                    else
                    {
                        Set("value", InsertWbr(item.ErrorMessage));
                        Set("location", GetLocation(item.Field, item.Container));
                        Set("alt", _alt);
                        Set("id", GetId(item.Field, item.Container));

                        var input = item.Field as IInput;

                        Unset("help");
                        if (input != null)
                        {
                            Set("caption", InsertWbr(input.SummaryPageCaption));

                            if (!string.IsNullOrEmpty(input.HelpText))
                            {
                                Set("help");
                                Set("helptext", input.HelpText);
                                ViewerContext.RegisterClickHelp(input.OuterGuid, input.HelpText);
                            }
                        }
                        else
                        {
                            Set("caption", InsertWbr(item.Field.Caption));
                        }

                        this.SetEnabledStatus(item.Field, item.Container);

                        RenderSection("field");
                    }

                    _alt = !_alt;
                }
            }
            else
            {
                // Walks the document with a new iterator rather than ViewerContext.Iterator;
                // MoveNext needs the core model.
                var iter = new eDocumentIterator(ViewerContext.Iterator.Document);
                while (iter.MoveNext(ViewerContext.CoreModel))
                {
                    var pageRendered = false;
                    if (iter.CurrentSection.FieldCount > 0)
                    {
                        _alt = false;
                        // Caption and location are set before scanning the fields. The lazily
                        // rendered page header below reads them before CreateItem overwrites
                        // caption.
                        Set("caption", iter.CurrentSection.SummaryPageCaption);
                        Set("location", iter.SectionLocation.ToString());

                        // Stacked sections have their field list sorted in place before listing.
                        if (iter.CurrentSection.Layout == Layout.Stacked)
                            iter.CurrentSection.Fields.Sort();

                        foreach (Field field in iter.CurrentSection.Fields)
                        {
                            var input = field as IInput;
                            if (field.IsHidden)
                                continue;
                            if (field is HiddenBox)
                                continue;
                            if (input == null)
                                continue;

                            if (input.HideOnSummaryPage)
                                continue;

                            // The page header renders only once the first listable input is found,
                            // so sections with nothing to show produce neither a page nor a
                            // newpage section.
                            if (!pageRendered)
                            {
                                RenderSection("page");
                                _alt = false;
                                pageRendered = true;
                            }

                            // Grids and panels expand into one entry per field per row; other
                            // inputs give a single entry.
                            if (input is DataGrid)
                                CreateDataGridItems(field);
                            else if (input is Panel)
                                CreatePanelItems(field);                                
                            else
                                CreateItem(field, null);
                        }
                    }

                    if (pageRendered)
                        RenderSectionIfExists("newpage");
                }
            }
        }

        /// <summary>
        /// Lets browsers break long text after slashes, except slashes that follow &lt; or precede
        /// &gt;. For example, "a/b" becomes "a/&lt;wbr&gt;b", while the slashes in "&lt;/p&gt;" and
        /// "&lt;br/&gt;" stay as they are.
        /// </summary>
        private string InsertWbr(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            else
                return Regex.Replace(text, "(?<!<)/(?!>)", "/<wbr>");
        }

        /// <summary>
        /// Renders one field entry. container is the row instance for grid or panel cells and null
        /// for top-level fields, and it feeds visibility, value, location and id.
        /// </summary>
        private void CreateItem(Field field, IFieldIdentificator container)
        {
            if (field == null)
                return;
            var input = field as IInput;
            if (input == null)
                return;
            if (input.HideOnSummaryPage)
                return;
            if (field.IsHidden)
                return;
            if (field is HiddenBox)
                return;

            // Text alignment defaults to Left; only TextBox fields supply their own.
            var textAlign = "Left";
            var textbox = field as TextBox;
            if (textbox != null)
                textAlign = textbox.InputTextAlignment;

            // Visibility is checked before any bag value is set, so an invisible field leaves the
            // bag as it was.
            if (!field.EvaluateVisible(ViewerContext.CoreModel, container, true))
                return;
            
            SetEnabledStatus(field, container);
            Set("caption", InsertWbr(input.SummaryPageCaption));

            var value = field.GetPresentationStringValue(ViewerContext.CoreModel, container);
            // Line breaks in the value become <br /> tags for HTML display.
            if (!string.IsNullOrEmpty(value))
                value = value.Replace(Environment.NewLine, "<br />");

            Set("value", value);
            Set("location", GetLocation(field, container));
            Set("alt", _alt);
            Set("id", GetId(field, container));
            Set("InputTextAlignment", textAlign);

            Unset("help");
            if (!string.IsNullOrEmpty(input.HelpText))
            {
                Set("help");
                ViewerContext.RegisterClickHelp(input.OuterGuid, input.HelpText);
            }

            this.RenderSection("field");
            _alt = !_alt;
        }

        /// <summary>
        /// Sets enabled to true only when both the current grid or panel (if any) and the field
        /// itself evaluate enabled. A false result, or a field that is not disableable, leaves
        /// enabled null.
        /// </summary>
        private void SetEnabledStatus(Field field, IFieldIdentificator container)
        {
            Unset("enabled");

            var disableableField = field as IDisableable;
            if (disableableField != null)
            {
                Func<bool> getParentIsEnabled = () =>
                    _currentContainer == null || _currentContainer.EvaluateEnabled(ViewerContext.CoreModel, container);
                Func<bool> getThisIsEnabled =
                    () => disableableField.EvaluateEnabled(ViewerContext.CoreModel, container);

                Set("enabled", getParentIsEnabled() && getThisIsEnabled());
            }
        }

        // Creates DataGrid items in SummaryPage 
        private void CreateDataGridItems(Field field)
        {
            var dataGrid = field as DataGrid;
            // Grids without a row template or its columns render nothing, and _currentContainer is
            // cleared at the end either way.
            if (dataGrid != null && dataGrid.RowTemplate != null && dataGrid.RowTemplate.RowColumns != null)
            {
                if (!dataGrid.EvaluateVisible(ViewerContext.CoreModel, null, true))
                    return;
                _currentContainer = dataGrid;

                var input = field as IInput;

                // if there is no rows in the datagrid, print empty input
                if (dataGrid.GetNumberOfRowsWithData(ViewerContext.CoreModel) == 0)
                {
                    // A grid with no data rows still gets one entry with an empty value, so it
                    // appears on the summary.
                    Set("caption", input.SummaryPageCaption);
                    Set("value", "");

                    var location = GetLocation(dataGrid, null);

                    // When row instances exist, the entry points at the first column of the first
                    // row instead of at the grid itself.
                    if (dataGrid.RowTemplate != null && dataGrid.RowTemplate.RowColumns != null &&
                        dataGrid.RowTemplate.RowColumns.Count != 0 &&
                        dataGrid.GetRowInstanceCount(ViewerContext.CoreModel) > 0)
                    {
                        location = GetLocation(dataGrid.RowTemplate.RowColumns[0].Field,
                            dataGrid.GetRowInstances(ViewerContext.CoreModel)[0]);
                    }

                    Set("location", location);
                    Set("alt", _alt);
                    Set("id", dataGrid.OuterGuid);
                    Set("enabled", dataGrid.EvaluateEnabled(ViewerContext.CoreModel, null));

                    Unset("help");

                    RenderSection("field");

                    _alt = !_alt;
                }

                // create rows
                var rowInstances = dataGrid.GetRowInstances(ViewerContext.CoreModel);
                if (rowInstances != null)
                {
                    // Only rows with data are listed, one entry per column field with the row as
                    // container; for example, 3 columns and 2 filled rows give 6 entries.
                    foreach (RowInstance row in dataGrid.GetRowInstances(ViewerContext.CoreModel))
                        if (!row.IsEmpty(ViewerContext.CoreModel, null))
                        {
                            foreach (RowColumn column in dataGrid.RowTemplate.RowColumns)
                            {
                                if (column.Field != null)
                                    CreateItem(column.Field, row);
                            }
                        }
                }

                // create footer
                if (dataGrid.FooterRow != null && dataGrid.FooterRow.FooterColumns != null)
                {
                    // Footer fields are listed once, with no row container.
                    foreach (FooterColumn column in dataGrid.FooterRow.FooterColumns)
                    {
                        if (column != null && column.Field != null)
                            CreateItem(column.Field, null);
                    }
                }
            }

            _currentContainer = null;
        }

        // Creates Panel items in SummaryPage 
        private void CreatePanelItems(Field field)
        {
            var panel = field as Panel;
            if (panel == null)
                return;

            if (!field.EvaluateVisible(ViewerContext.CoreModel, null, true))
                return;

            _currentContainer = panel;

            // Computed once to decide whether an empty first row is still listed.
            var containsData = panel.ContainsData(this.ViewerContext.CoreModel);
            if (panel.Fields != null && panel.Fields.Count != 0)
            {
                // The optional title entry has an empty value and comes before the panel's rows.
                if (panel.ShowPanelTitleOnSummaryPage == true)
                {
                    var input = field as IInput;
                    Set("caption", input.SummaryPageCaption);
                    Set("value", "");

                    Set("location", this.GetLocation(field, null));
                    Set("alt", _alt);
                    Set("id", field.OuterGuid);
                    Set("enabled", panel.EvaluateEnabled(ViewerContext.CoreModel, null));

                    Unset("help");

                    RenderSection("field");

                    _alt = !_alt;
                }

                // create rows
                int i = 1;
                foreach (var panelRowIdentifier in panel.GetPanelRowInstances(this.ViewerContext.CoreModel))
                {
                    // A row is listed when it has data, or when it is the first row of a panel
                    // with no data at all, so an empty panel still shows its fields once with
                    // blank values.
                    if (!panelRowIdentifier.IsEmpty(this.ViewerContext.CoreModel, null) ||
                        (panelRowIdentifier.IsEmpty(this.ViewerContext.CoreModel, null) && !containsData &&
                         (i == 1)))
                    {
                        foreach (var column in panel.GetFields())
                        {
                            if (column != null)
                                this.CreateItem(column, panelRowIdentifier);
                        }
                    }

                    i++;
                }
            }

            _currentContainer = null;
        }

        // Creates location path
        private string GetLocation(Field field, IFieldIdentificator container)
        {
            if (field == null)
                return "";
            var location = field.Location.ToString();

            // The container's id is inserted after the last comma: "a,b" with container G becomes
            // "a,G_b", and with no comma it goes at the start.
            if (container != null)
                location = location.Insert(location.LastIndexOf(",", StringComparison.Ordinal) + 1, container.OuterGuid + "_");

            return location;
        }

        // Create a summarypage id (top level container + field id)
        private string GetId(Field field, IFieldIdentificator container)
        {
            var result = field.OuterGuid;

            // Prefixes the container id, so field F in row G gives "G_F" and cells in different
            // rows get distinct ids.
            if (container != null)
                result = result.Insert(0, container.OuterGuid + "_");

            return result;
        }
    }
}
