/*
 * Shows a workbook's filing data, the current table and the current cell as editable property
 * lists in three tabs, with a checkable two-level tree of tables below them. The host pushes state
 * in through SetWorkbook, SetCurrentTable, SetCurrentCell, SetTableReported and Clear, and user
 * actions come back out as the five public events. The shared updating flag is raised while state
 * is pushed in, so tree and grid handlers fired by those changes report nothing. Each list of
 * PaneDetail is wrapped in a PropertyBag whose custom type descriptor turns every detail into a
 * string property, optionally with a date drop-down or a fixed list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ObbeRa.ExcelAddIn;

public sealed class WorkbookSidePaneControl : UserControl
{
    private readonly TabControl detailsTabs = new();
    private readonly PropertyGrid generalDataGrid = new();
    private readonly PropertyGrid currentTableGrid = new();
    private readonly PropertyGrid currentCellGrid = new();
    private readonly TreeView tablesTree = new();
    private readonly ContextMenuStrip tablesMenu = new();
    private readonly Label propertiesLabel = new();
    private readonly Label tablesLabel = new();
    /// <summary>
    /// Set while the control changes its own tree or grids; every event handler returns early while
    /// it is true, so programmatic changes are never passed back to the host as user actions.
    /// </summary>
    private bool updating;
    /// <summary>
    /// Static, so one bold font is shared by every pane instance; it is created lazily by
    /// BoldTreeFont.
    /// </summary>
    private static Font? boldTreeFont;

    /// <summary>
    /// Used by ApplyExplorerTheme to give the tables tree the Explorer visual style; the call needs
    /// a live window handle.
    /// </summary>
    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(nint hwnd, string pszSubAppName, string? pszSubIdList);

    public WorkbookSidePaneControl()
    {
        Dock = DockStyle.Fill;
        BuildUi();
    }

    /// <summary>
    /// These events are raised only from user input in the tree, the context menu or the filing
    /// information grid, and each handler checks updating before raising one.
    /// </summary>
    public event EventHandler<TableSelectedEventArgs>? TableSelected;
    public event EventHandler<TableReportedChangedEventArgs>? TableReportedChanged;
    public event EventHandler<AddSubTableRequestedEventArgs>? AddSubTableRequested;
    public event EventHandler<RemoveSubTableRequestedEventArgs>? RemoveSubTableRequested;
    public event EventHandler<GeneralDataChangedEventArgs>? GeneralDataChanged;

    /// <summary>
    /// Runs under updating, so selection or value events fired while the grids and tree are emptied
    /// reach no subscriber; the label loses its count.
    /// </summary>
    public void Clear()
    {
        updating = true;
        try
        {
            generalDataGrid.SelectedObject = null;
            currentTableGrid.SelectedObject = null;
            currentCellGrid.SelectedObject = null;
            tablesTree.Nodes.Clear();
            tablesLabel.Text = "Tables";
        }
        finally
        {
            updating = false;
        }
    }

    /// <summary>
    /// The label counts every entry in snapshot.Tables, subtables included, but not the placeholder
    /// nodes PopulateTables adds: three top-level tables with two subtables show "Tables (5)".
    /// </summary>
    public void SetWorkbook(WorkbookPaneSnapshot snapshot)
    {
        updating = true;
        try
        {
            // PropertyBag copies the list but not the PaneDetail objects, so edits made in the
            // grid change the Value of the snapshot's own details.
            generalDataGrid.SelectedObject = new PropertyBag(snapshot.GeneralData);
            PopulateTables(snapshot.Tables);
            tablesLabel.Text = "Tables (" + snapshot.Tables.Count.ToString(CultureInfo.InvariantCulture) + ")";
        }
        finally
        {
            updating = false;
        }
    }

    /// <summary>
    /// Not guarded by updating because only the filing information grid has a value-changed
    /// handler; edits made in this grid or the cell grid raise no event.
    /// </summary>
    public void SetCurrentTable(IReadOnlyList<PaneDetail> details)
    {
        currentTableGrid.SelectedObject = new PropertyBag(details);
    }

    public void SetCurrentCell(IReadOnlyList<PaneDetail> details)
    {
        currentCellGrid.SelectedObject = new PropertyBag(details);
    }

    /// <summary>
    /// Sets the first node whose entry code matches, ignoring case, at either tree level, and also
    /// each reportable non-placeholder child of it, whatever kind of parent it is; no
    /// TableReportedChanged is raised, and an unknown code changes nothing.
    /// </summary>
    public void SetTableReported(string tableCode, bool reported)
    {
        updating = true;
        try
        {
            foreach (TreeNode node in AllTableNodes())
            {
                if (node.Tag is not WorkbookTableEntry table || !table.Code.Equals(tableCode, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                table.Reported = reported;
                node.Checked = reported;
                foreach (TreeNode child in node.Nodes)
                {
                    if (child.Tag is WorkbookTableEntry childTable && !childTable.IsPlaceholder && childTable.IsReportable)
                    {
                        childTable.Reported = reported;
                        child.Checked = reported;
                    }
                }
                // Stops at the first match, so a later entry with the same code keeps its old
                // state.
                return;
            }
        }
        finally
        {
            updating = false;
        }
    }

    private void BuildUi()
    {
        // Horizontal orientation stacks the panels, so SplitterDistance 330 is the height of the
        // upper properties panel.
        SplitContainer splitContainer = new()
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            SplitterDistance = 330,
            Panel1MinSize = 180,
            Panel2MinSize = 140
        };

        ConfigurePropertyGrid(generalDataGrid);
        ConfigurePropertyGrid(currentTableGrid);
        ConfigurePropertyGrid(currentCellGrid);
        generalDataGrid.PropertyValueChanged += OnGeneralDataPropertyValueChanged;

        propertiesLabel.Dock = DockStyle.Top;
        propertiesLabel.Height = 20;
        propertiesLabel.Text = "Properties";
        propertiesLabel.TextAlign = ContentAlignment.MiddleLeft;
        propertiesLabel.Padding = new Padding(4, 0, 0, 0);

        detailsTabs.Dock = DockStyle.Fill;
        detailsTabs.TabPages.Add(TabPage("Filing Information", generalDataGrid));
        detailsTabs.TabPages.Add(TabPage("Current Table", currentTableGrid));
        detailsTabs.TabPages.Add(TabPage("Current Cell", currentCellGrid));

        tablesLabel.Dock = DockStyle.Top;
        tablesLabel.Height = 24;
        tablesLabel.TextAlign = ContentAlignment.MiddleLeft;
        // Derived from the control's font as it is when the constructor runs.
        tablesLabel.Font = new Font(Font, FontStyle.Bold);
        tablesLabel.Padding = new Padding(4, 0, 0, 0);
        ConfigureTablesTree();

        // Each fill control is added before its Top label; WinForms docks the last-added control
        // first, so the label takes the top strip and the tabs or tree fill the rest.
        splitContainer.Panel1.Controls.Add(detailsTabs);
        splitContainer.Panel1.Controls.Add(propertiesLabel);
        splitContainer.Panel2.Controls.Add(tablesTree);
        splitContainer.Panel2.Controls.Add(tablesLabel);
        Controls.Add(splitContainer);
    }

    /// <summary>
    /// Docks the content to fill the page before adding it, so the grid resizes with the tab.
    /// </summary>
    private static TabPage TabPage(string title, Control content)
    {
        TabPage page = new(title);
        content.Dock = DockStyle.Fill;
        page.Controls.Add(content);
        return page;
    }

    /// <summary>
    /// Categorized sorting groups details by the Category attribute set in AttributesFor, and the
    /// visible help area shows each detail's Description.
    /// </summary>
    private static void ConfigurePropertyGrid(PropertyGrid grid)
    {
        grid.Dock = DockStyle.Fill;
        grid.PropertySort = PropertySort.Categorized;
        grid.ToolbarVisible = false;
        grid.HelpVisible = true;
        grid.CommandsVisibleIfAvailable = false;
        grid.LineColor = Color.FromArgb(220, 220, 220);
        grid.CategoryForeColor = Color.Black;
        grid.ViewBackColor = Color.White;
        grid.ViewForeColor = Color.Black;
    }

    private void ConfigureTablesTree()
    {
        tablesTree.Dock = DockStyle.Fill;
        tablesTree.BorderStyle = BorderStyle.Fixed3D;
        tablesTree.CheckBoxes = true;
        tablesTree.HideSelection = false;
        tablesTree.ShowLines = true;
        tablesTree.ShowRootLines = true;
        tablesTree.ShowPlusMinus = true;
        tablesTree.FullRowSelect = false;
        tablesTree.HotTracking = true;
        tablesTree.Indent = 20;
        // Keeps the default height unless the font needs more: a font 15 pixels high gives at
        // least 21.
        tablesTree.ItemHeight = Math.Max(tablesTree.ItemHeight, Font.Height + 6);
        tablesTree.ContextMenuStrip = tablesMenu;
        // Emptied once closed, so a right-click on empty space, which opens the tree's menu,
        // offers no item left bound to the table clicked before.
        tablesMenu.Closed += delegate { tablesMenu.Items.Clear(); };
        // Applied on each handle creation because SetWindowTheme needs a handle, and a recreated
        // handle would lose the theme.
        tablesTree.HandleCreated += delegate { ApplyExplorerTheme(tablesTree); };
        tablesTree.BeforeCheck += OnTableNodeBeforeCheck;
        tablesTree.AfterCheck += OnTableNodeAfterCheck;
        tablesTree.NodeMouseClick += OnTableNodeMouseClick;
        tablesTree.AfterSelect += OnTableNodeSelected;
        tablesTree.KeyDown += OnTableTreeKeyDown;
    }

    /// <summary>
    /// Builds at most two levels: top-level entries (empty ParentCode) in input order, each
    /// followed by its children in input order and, for an open parent, a gray placeholder last.
    /// Entries not placed this way go to the root at the end: given A, A1 under A, and B1 under a
    /// missing B, the tree shows A holding A1, then B1 at the root.
    /// </summary>
    private void PopulateTables(IReadOnlyList<WorkbookTableEntry> tables)
    {
        tablesTree.BeginUpdate();
        try
        {
            tablesTree.Nodes.Clear();
            // Grouping with the same case-insensitive comparer as the dictionary keeps the keys
            // distinct, so ToDictionary cannot meet a duplicate key.
            var childrenByParent = tables
                .Where(t => t.ParentCode.Length > 0)
                .GroupBy(t => t.ParentCode, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
            // Records placed codes so the final pass can find entries that are still unplaced; a
            // leftover whose code matches a placed one, ignoring case, is not added.
            HashSet<string> added = new(StringComparer.OrdinalIgnoreCase);

            foreach (WorkbookTableEntry parent in tables.Where(t => t.ParentCode.Length == 0))
            {
                TreeNode parentNode = CreateTableNode(parent);
                tablesTree.Nodes.Add(parentNode);
                added.Add(parent.Code);
                if (childrenByParent.TryGetValue(parent.Code, out var children))
                {
                    foreach (WorkbookTableEntry child in children)
                    {
                        parentNode.Nodes.Add(CreateTableNode(child));
                        added.Add(child.Code);
                    }

                    if (parent.IsOpenZParent)
                    {
                        parentNode.Nodes.Add(CreateTableNode(WorkbookTableEntry.Placeholder(parent.Code, "right click to insert table")));
                    }

                    // An open parent is bold and expanded only when it has real children; with
                    // none it shows just the collapsed placeholder.
                    if (parent.IsOpenZParent && children.Count > 0)
                    {
                        parentNode.NodeFont = BoldTreeFont();
                        parentNode.Expand();
                    }
                    else
                    {
                        parentNode.Collapse();
                    }
                }
                else if (parent.IsOpenZParent)
                {
                    parentNode.Nodes.Add(CreateTableNode(WorkbookTableEntry.Placeholder(parent.Code, "right click to insert table")));
                    parentNode.Collapse();
                }
            }

            // Catches children whose parent code names no top-level entry, and grandchildren,
            // which get no deeper level.
            foreach (WorkbookTableEntry table in tables.Where(t => !added.Contains(t.Code)))
            {
                tablesTree.Nodes.Add(CreateTableNode(table));
            }
        }
        finally
        {
            // In finally so redrawing resumes even if building a node throws.
            tablesTree.EndUpdate();
        }
    }

    /// <summary>
    /// By the time this runs the descriptor has already written the new value into its PaneDetail;
    /// the event forwards the field and the value as an invariant string, with null sent as "".
    /// </summary>
    private void OnGeneralDataPropertyValueChanged(object? sender, PropertyValueChangedEventArgs e)
    {
        if (updating || e.ChangedItem?.PropertyDescriptor is not BagPropertyDescriptor descriptor || descriptor.IsReadOnly)
        {
            return;
        }

        GeneralDataChanged?.Invoke(this, new GeneralDataChangedEventArgs(descriptor.Field, Convert.ToString(e.ChangedItem.Value, CultureInfo.InvariantCulture) ?? ""));
    }

    /// <summary>
    /// Entries that are not selectable, such as placeholders, are deselected at once instead of
    /// raising TableSelected.
    /// </summary>
    private void OnTableNodeSelected(object? sender, TreeViewEventArgs e)
    {
        if (updating || e.Node?.Tag is not WorkbookTableEntry table)
        {
            return;
        }

        if (!table.IsSelectable)
        {
            tablesTree.SelectedNode = null;
            return;
        }

        TableSelected?.Invoke(this, new TableSelectedEventArgs(table.Code));
    }

    /// <summary>
    /// Selects the clicked node for any mouse button, so a right-click also raises TableSelected
    /// through AfterSelect when the entry is selectable.
    /// </summary>
    private void OnTableNodeMouseClick(object? sender, TreeNodeMouseClickEventArgs e)
    {
        if (updating || e.Node.Tag is not WorkbookTableEntry table)
        {
            return;
        }

        tablesTree.SelectedNode = e.Node;
        if (e.Button == MouseButtons.Right)
        {
            ShowTableContextMenu(e.Node, table, e.Location);
        }
    }

    /// <summary>
    /// Picks at most one item, tested in this order: an open parent adds under its own code, a
    /// placeholder adds under its parent's code, and a subtable that has a sheet name can be
    /// removed. Each click handler captures this entry, so it acts on the table right-clicked.
    /// </summary>
    private void ShowTableContextMenu(TreeNode node, WorkbookTableEntry table, Point location)
    {
        tablesMenu.Items.Clear();
        if (table.IsOpenZParent)
        {
            ToolStripMenuItem item = new("Add SubTable");
            item.Click += delegate { AddSubTableRequested?.Invoke(this, new AddSubTableRequestedEventArgs(table.Code)); };
            tablesMenu.Items.Add(item);
        }
        else if (table.IsPlaceholder && table.ParentCode.Length > 0)
        {
            ToolStripMenuItem item = new("Add SubTable");
            item.Click += delegate { AddSubTableRequested?.Invoke(this, new AddSubTableRequestedEventArgs(table.ParentCode)); };
            tablesMenu.Items.Add(item);
        }
        else if (table.ParentCode.Length > 0 && table.SheetName.Length > 0)
        {
            ToolStripMenuItem item = new("Remove Subtable");
            item.Click += delegate { RemoveSubTableRequested?.Invoke(this, new RemoveSubTableRequestedEventArgs(table.ParentCode, table.SheetName, table.Name)); };
            tablesMenu.Items.Add(item);
        }

        // With no item, as for a plain top-level table, no menu is shown; the location is in the
        // tree's client coordinates.
        if (tablesMenu.Items.Count > 0)
        {
            tablesMenu.Show(tablesTree, location);
        }
    }

    /// <summary>
    /// Space toggles from the entry's Reported value, not from the check box, for the selected
    /// reportable node only.
    /// </summary>
    private void OnTableTreeKeyDown(object? sender, KeyEventArgs e)
    {
        if (updating || e.KeyCode != Keys.Space || tablesTree.SelectedNode?.Tag is not WorkbookTableEntry table || !table.IsReportable)
        {
            return;
        }

        SetNodeReported(tablesTree.SelectedNode, table, !table.Reported, raiseEvent: true);
        e.Handled = true;
    }

    /// <summary>
    /// Cancels user checks on entries that are not reportable, which includes placeholders; checks
    /// made under updating are let through.
    /// </summary>
    private void OnTableNodeBeforeCheck(object? sender, TreeViewCancelEventArgs e)
    {
        if (updating || e.Node.Tag is not WorkbookTableEntry table)
        {
            return;
        }

        if (!table.IsReportable)
        {
            e.Cancel = true;
        }
    }

    /// <summary>
    /// Forwards the new check state of a reportable node as its reported value.
    /// </summary>
    private void OnTableNodeAfterCheck(object? sender, TreeViewEventArgs e)
    {
        if (updating || e.Node.Tag is not WorkbookTableEntry table || !table.IsReportable)
        {
            return;
        }

        SetNodeReported(e.Node, table, e.Node.Checked, raiseEvent: true);
    }

    /// <summary>
    /// Saves and restores updating instead of clearing it, so a call made during an update does not
    /// end that update early. For an open parent the state cascades to its reportable
    /// non-placeholder children, yet one event is raised, for this entry only, after updating is
    /// restored.
    /// </summary>
    private void SetNodeReported(TreeNode node, WorkbookTableEntry table, bool reported, bool raiseEvent)
    {
        bool originalUpdating = updating;
        updating = true;
        try
        {
            table.Reported = reported;
            // When called from AfterCheck the box already matches, so it is not set again.
            if (node.Checked != reported)
            {
                node.Checked = reported;
            }

            if (table.IsOpenZParent)
            {
                foreach (TreeNode child in node.Nodes)
                {
                    if (child.Tag is WorkbookTableEntry childTable && !childTable.IsPlaceholder && childTable.IsReportable)
                    {
                        childTable.Reported = reported;
                        child.Checked = reported;
                    }
                }
            }
        }
        finally
        {
            updating = originalUpdating;
        }

        if (raiseEvent)
        {
            TableReportedChanged?.Invoke(this, new TableReportedChangedEventArgs(table.Code, reported));
        }
    }

    /// <summary>
    /// Tag holds the entry itself, which every handler reads back and whose Reported value they
    /// change; Name holds the code for key lookups.
    /// </summary>
    private static TreeNode CreateTableNode(WorkbookTableEntry table)
    {
        TreeNode node = new(TableNodeText(table))
        {
            Name = table.Code,
            Tag = table
        };
        if (!table.IsReportable)
        {
            node.NodeFont = BoldTreeFont();
        }
        // Only reportable entries start checked, whatever their Reported value.
        node.Checked = table.IsReportable && table.Reported;
        if (table.IsPlaceholder)
        {
            node.ForeColor = SystemColors.GrayText;
        }
        return node;
    }

    private static Font BoldTreeFont()
    {
        // One Font is made on the first call and shared by every bold node, so reloading the tree
        // makes no new ones.
        return boldTreeFont ??= new Font(SystemFonts.MessageBoxFont, FontStyle.Bold);
    }

    /// <summary>
    /// Real tables show code, four spaces, then name; a placeholder shows only its name, such as
    /// "right click to insert table".
    /// </summary>
    private static string TableNodeText(WorkbookTableEntry table)
    {
        return table.IsPlaceholder
            ? table.Name
            : table.Code + "    " + table.Name;
    }

    /// <summary>
    /// Yields each root node followed by its direct children, matching the two levels
    /// PopulateTables builds; deeper nodes are not visited.
    /// </summary>
    private IEnumerable<TreeNode> AllTableNodes()
    {
        foreach (TreeNode node in tablesTree.Nodes)
        {
            yield return node;
            foreach (TreeNode child in node.Nodes)
            {
                yield return child;
            }
        }
    }

    private static void ApplyExplorerTheme(Control control)
    {
        if (control.IsHandleCreated)
        {
            SetWindowTheme(control.Handle, "Explorer", null);
        }
    }

    /// <summary>
    /// Makes a list of PaneDetail look like an object with one string property per detail. Lookups
    /// match the first detail by field, ignoring case; a missing field reads as "" and writing to
    /// one does nothing.
    /// </summary>
    private sealed class PropertyBag(IReadOnlyList<PaneDetail> details) : ICustomTypeDescriptor
    {
        private readonly List<PaneDetail> details = details.ToList();

        public string GetValue(string field)
        {
            return details.FirstOrDefault(d => d.Field.Equals(field, StringComparison.OrdinalIgnoreCase))?.Value ?? "";
        }

        public void SetValue(string field, string value)
        {
            PaneDetail? detail = details.FirstOrDefault(d => d.Field.Equals(field, StringComparison.OrdinalIgnoreCase));
            if (detail is not null)
            {
                detail.Value = value;
            }
        }

        public AttributeCollection GetAttributes()
        {
            return AttributeCollection.Empty;
        }

        public string? GetClassName()
        {
            return null;
        }

        public string? GetComponentName()
        {
            return null;
        }

        public TypeConverter? GetConverter()
        {
            return null;
        }

        public EventDescriptor? GetDefaultEvent()
        {
            return null;
        }

        public PropertyDescriptor? GetDefaultProperty()
        {
            return null;
        }

        public object? GetEditor(Type editorBaseType)
        {
            return null;
        }

        public EventDescriptorCollection GetEvents(Attribute?[]? attributes)
        {
            return EventDescriptorCollection.Empty;
        }

        public EventDescriptorCollection GetEvents()
        {
            return EventDescriptorCollection.Empty;
        }

        /// <summary>
        /// Returning the bag means each descriptor receives it as its component in GetValue and
        /// SetValue.
        /// </summary>
        public object GetPropertyOwner(PropertyDescriptor? pd)
        {
            return this;
        }

        /// <summary>
        /// Builds fresh descriptors on each call, in list order, and ignores the attribute filter.
        /// </summary>
        public PropertyDescriptorCollection GetProperties(Attribute?[]? attributes)
        {
            PropertyDescriptor[] descriptors = details
                .Select(d => new BagPropertyDescriptor(d))
                .ToArray();
            return new PropertyDescriptorCollection(descriptors);
        }

        public PropertyDescriptorCollection GetProperties()
        {
            return GetProperties(null);
        }
    }

    /// <summary>
    /// The display name becomes the property name shown in the grid, and the attributes built from
    /// the detail choose category, help text, read-only state and editor.
    /// </summary>
    private sealed class BagPropertyDescriptor(PaneDetail detail) : PropertyDescriptor(detail.DisplayName, AttributesFor(detail).ToArray())
    {
        public string Field { get; } = detail.Field;

        public IReadOnlyList<string> Options => detail.Options;
        public override Type ComponentType => typeof(PropertyBag);
        public override bool IsReadOnly => detail.ReadOnly;
        public override Type PropertyType => typeof(string);

        public override bool CanResetValue(object? component)
        {
            return false;
        }

        /// <summary>
        /// Reads through the bag by field; any other component falls back to the detail's own
        /// value.
        /// </summary>
        public override object GetValue(object? component)
        {
            return component is PropertyBag bag ? bag.GetValue(detail.Field) : detail.Value;
        }

        public override void ResetValue(object? component)
        {
        }

        /// <summary>
        /// Values are stored as invariant strings, with null stored as ""; a component that is not
        /// a bag is ignored.
        /// </summary>
        public override void SetValue(object? component, object? value)
        {
            if (component is PropertyBag bag)
            {
                bag.SetValue(detail.Field, Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");
            }
        }

        public override bool ShouldSerializeValue(object? component)
        {
            return false;
        }

        /// <summary>
        /// A blank category becomes "General". Editor kinds match ignoring case; a list kind with
        /// no options gets no converter and stays a free text field.
        /// </summary>
        private static IEnumerable<Attribute> AttributesFor(PaneDetail detail)
        {
            yield return new CategoryAttribute(detail.Category.Length == 0 ? "General" : detail.Category);
            if (detail.Description.Length > 0)
            {
                yield return new DescriptionAttribute(detail.Description);
            }
            if (detail.ReadOnly)
            {
                yield return new ReadOnlyAttribute(true);
            }
            if (detail.EditorKind.Equals(PaneDetail.DateEditorKind, StringComparison.OrdinalIgnoreCase))
            {
                yield return new EditorAttribute(typeof(DatePropertyEditor), typeof(UITypeEditor));
            }
            else if (detail.EditorKind.Equals(PaneDetail.ListEditorKind, StringComparison.OrdinalIgnoreCase) && detail.Options.Count > 0)
            {
                yield return new TypeConverterAttribute(typeof(ListPropertyConverter));
            }
        }
    }

    /// <summary>
    /// Exclusive standard values limit the grid's drop-down to the detail's options; without a bag
    /// descriptor in the context the list is empty.
    /// </summary>
    private sealed class ListPropertyConverter : StringConverter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext? context)
        {
            return true;
        }

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext? context)
        {
            return true;
        }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext? context)
        {
            if (context?.PropertyDescriptor is BagPropertyDescriptor descriptor)
            {
                return new StandardValuesCollection(descriptor.Options.ToArray());
            }
            return new StandardValuesCollection(Array.Empty<string>());
        }
    }

    /// <summary>
    /// Shows a calendar in the grid's drop-down and writes the picked date back as yyyy-MM-dd.
    /// </summary>
    private sealed class DatePropertyEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext? context)
        {
            return UITypeEditorEditStyle.DropDown;
        }

        public override object? EditValue(ITypeDescriptorContext? context, IServiceProvider? provider, object? value)
        {
            // Without the editor service no drop-down can be shown, so the value is returned
            // unchanged.
            if (provider?.GetService(typeof(System.Windows.Forms.Design.IWindowsFormsEditorService)) is not System.Windows.Forms.Design.IWindowsFormsEditorService editorService)
            {
                return value;
            }

            using MonthCalendar calendar = new()
            {
                MaxSelectionCount = 1,
                ShowTodayCircle = true
            };
            calendar.Size = new Size(calendar.Width + 4, calendar.Height + 34);

            // A parsable value preselects its date; otherwise the calendar opens on its default
            // date and hasDate stays false until the user changes it.
            bool hasDate = TryParseDate(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "", out DateTime date);
            if (hasDate)
            {
                calendar.SetDate(date);
            }

            calendar.DateChanged += delegate { hasDate = true; };
            // Picking a date closes the drop-down at once; browsing months alone only marks the
            // value as changed.
            calendar.DateSelected += delegate { hasDate = true; editorService.CloseDropDown(); };
            editorService.DropDownControl(calendar);
            // Closing the drop-down without picking a date keeps a field that had no date as it
            // was; otherwise the calendar's start date is written back as yyyy-MM-dd.
            return hasDate ? calendar.SelectionStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : value;
        }

        /// <summary>
        /// Tries the exact stored format first, then invariant parsing, then the user's culture:
        /// "03/04/2024" is read as 4 March by the invariant step before the current culture is
        /// tried.
        /// </summary>
        private static bool TryParseDate(string value, out DateTime date)
        {
            return DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                || DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                || DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out date);
        }
    }
}

public sealed class WorkbookPaneSnapshot(
    IReadOnlyList<PaneDetail> generalData,
    IReadOnlyList<WorkbookTableEntry> tables)
{
    public IReadOnlyList<PaneDetail> GeneralData { get; } = generalData;
    public IReadOnlyList<WorkbookTableEntry> Tables { get; } = tables;
}

/// <summary>
/// Reported is the only mutable member; the pane sets it when check boxes change, so the host's
/// entries see the new state.
/// </summary>
public sealed class WorkbookTableEntry(
    string code,
    string name,
    string sheetName,
    bool reported,
    bool isReportable,
    string parentCode,
    bool isOpenZParent,
    bool isSelectable,
    bool isPlaceholder)
{
    /// <summary>
    /// A plain top-level table: reportable, selectable, neither an open parent nor a placeholder.
    /// </summary>
    public WorkbookTableEntry(string code, string name, string sheetName, bool reported)
        : this(code, name, sheetName, reported, true, "", false, true, false)
    {
    }

    /// <summary>
    /// Selectable when reportable or when it has a sheet name, so a non-reportable entry with no
    /// sheet cannot be selected.
    /// </summary>
    public WorkbookTableEntry(string code, string name, string sheetName, bool reported, bool isReportable, string parentCode)
        : this(code, name, sheetName, reported, isReportable, parentCode, false, isReportable || sheetName.Length > 0, false)
    {
    }

    public string Code { get; } = code;
    public string Name { get; } = name;
    public string SheetName { get; } = sheetName;
    public bool Reported { get; set; } = reported;
    public bool IsReportable { get; } = isReportable;
    public string ParentCode { get; } = parentCode;
    public bool IsOpenZParent { get; } = isOpenZParent;
    public bool IsSelectable { get; } = isSelectable;
    public bool IsPlaceholder { get; } = isPlaceholder;
    /// <summary>
    /// Empty for entries that are not reportable, else "Yes" or "No".
    /// </summary>
    public string ReportedText => !IsReportable ? "" : Reported ? "Yes" : "No";

    /// <summary>
    /// Not reportable and not selectable, so the node is drawn bold and gray, its check is
    /// cancelled, and selecting it is undone; the code is built from the parent code plus a suffix.
    /// </summary>
    public static WorkbookTableEntry Placeholder(string parentCode, string name)
    {
        return new WorkbookTableEntry(parentCode + "__placeholder", name, "", reported: false, isReportable: false, parentCode: parentCode, isOpenZParent: false, isSelectable: false, isPlaceholder: true);
    }
}

/// <summary>
/// Details are read-only unless readOnly is passed false; the display name falls back to the field
/// when blank, and Value is changed in place by grid edits.
/// </summary>
public sealed class PaneDetail(
    string field,
    string value,
    string category = "",
    string displayName = "",
    string description = "",
    bool readOnly = true,
    string editorKind = "",
    IReadOnlyList<string>? options = null)
{
    /// <summary>
    /// Compared with EditorKind ignoring case, so "Date" also selects the calendar editor.
    /// </summary>
    public const string DateEditorKind = "date";
    public const string ListEditorKind = "list";

    public string Field { get; } = field;
    public string Value { get; set; } = value;
    public string Category { get; } = category;
    public string DisplayName { get; } = displayName.Length == 0 ? field : displayName;
    public string Description { get; } = description;
    public bool ReadOnly { get; } = readOnly;
    public string EditorKind { get; } = editorKind;
    public IReadOnlyList<string> Options { get; } = options ?? Array.Empty<string>();
}

public sealed class TableSelectedEventArgs(string tableCode) : EventArgs
{
    public string TableCode { get; } = tableCode;
}

public sealed class TableReportedChangedEventArgs(string tableCode, bool reported) : EventArgs
{
    public string TableCode { get; } = tableCode;
    public bool Reported { get; } = reported;
}

public sealed class AddSubTableRequestedEventArgs(string parentCode) : EventArgs
{
    public string ParentCode { get; } = parentCode;
}

/// <summary>
/// Label carries the entry's Name as shown after its code in the tree.
/// </summary>
public sealed class RemoveSubTableRequestedEventArgs(string parentCode, string sheetName, string label) : EventArgs
{
    public string ParentCode { get; } = parentCode;
    public string SheetName { get; } = sheetName;
    public string Label { get; } = label;
}

public sealed class GeneralDataChangedEventArgs(string field, string value) : EventArgs
{
    public string Field { get; } = field;
    public string Value { get; } = value;
}
