/*
 * Lets the user browse the taxonomy registry and install, remove or reinstall a taxonomy through a
 * TaxonomyManager. Loading and each operation run on the thread pool, and the results come back to
 * the UI thread, where the tree is rebuilt as publisher, family, taxonomy and entrypoint levels. A
 * busy flag, set through SetBusy, keeps the action buttons disabled while work runs. UpdateActions
 * re-enables them according to the selected node. After every operation TaxonomyOperationCompleted
 * is raised and the registry is reloaded, so the tree reflects the new installed state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ObbeRa;

namespace ObbeRa.ExcelAddIn
{
    internal sealed class TaxonomyManagementDialog : Form
    {
        private readonly TaxonomyManager taxonomyManager;
        private readonly TreeView taxonomyTree = new TreeView();
        private readonly ImageList taxonomyIcons = new ImageList();
        private readonly Button refreshButton = new Button();
        private readonly Button installButton = new Button();
        private readonly Button removeButton = new Button();
        private readonly Button reinstallButton = new Button();
        private readonly Button closeButton = new Button();
        private readonly ProgressBar progressBar = new ProgressBar();
        private readonly Label statusLabel = new Label();
        /// <summary>
        /// Holds only taxonomy-level nodes; publisher, family and entrypoint nodes are absent, so
        /// selecting one finds no entry and enables no action. Cleared together with the tree on
        /// each reload.
        /// </summary>
        private readonly Dictionary<TreeNode, Taxonomy> taxonomyByNode = new Dictionary<TreeNode, Taxonomy>();
        /// <summary>
        /// Stops a second reload from starting while one is awaiting the registry; the later call
        /// simply returns.
        /// </summary>
        private bool refreshing;
        /// <summary>
        /// Set only after a registry load succeeds, so the Shown handler loads only when no earlier
        /// load has filled the tree.
        /// </summary>
        private bool loaded;
        /// <summary>
        /// Set while a load or an install, remove or reinstall runs, so a selection made meanwhile
        /// enables no action.
        /// </summary>
        private bool busy;

        public event EventHandler<TaxonomyOperationCompletedEventArgs> TaxonomyOperationCompleted;

        public TaxonomyManagementDialog()
        {
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Taxonomy Management";
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MinimumSize = new Size(760, 520);
            ClientSize = new Size(900, 620);

            // Download progress may be reported from the worker thread running the install, so
            // each update goes through RunOnUi. The overall percentage is clamped to the bar's
            // range before it is assigned.
            taxonomyManager = new TaxonomyManager(new TaxonomyManagerOptions
            {
                DownloadProgressCallback = progress => RunOnUi(() =>
                {
                    progressBar.Visible = true;
                    progressBar.Value = Math.Max(progressBar.Minimum, Math.Min(progressBar.Maximum, progress.OverallPercentage));
                    statusLabel.Text = $"Downloading {progress.Family} {progress.Version} package {progress.PackageIndex} of {progress.PackageCount}";
                })
            });

            BuildUi();
            // Loading waits until the form is shown, so the dialog appears first and the wait
            // cursor and status text are visible while the registry loads.
            Shown += async (_, __) =>
            {
                if (!loaded)
                {
                    await RefreshTaxonomies();
                }
            };
        }

        private void BuildUi()
        {
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 3,
                ColumnCount = 1,
                Padding = new Padding(16)
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

            var toolbar = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2
            };
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The status label takes all width left over after the fixed 110-pixel column that
            // holds Refresh.
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            statusLabel.Text = "Taxonomies are loaded from the Penguin registry";
            statusLabel.Dock = DockStyle.Fill;
            statusLabel.TextAlign = ContentAlignment.MiddleLeft;
            statusLabel.AutoEllipsis = true;
            refreshButton.Text = "Refresh";
            refreshButton.Dock = DockStyle.Fill;
            refreshButton.Click += async (_, __) => await RefreshTaxonomies();
            toolbar.Controls.Add(statusLabel, 0, 0);
            toolbar.Controls.Add(refreshButton, 1, 0);
            layout.Controls.Add(toolbar, 0, 0);

            ConfigureTaxonomyIcons();
            taxonomyTree.Dock = DockStyle.Fill;
            taxonomyTree.HideSelection = false;
            taxonomyTree.ImageList = taxonomyIcons;
            // Raises the row height to at least the font height plus 8 pixels, so text and the
            // 16-pixel icons have room. For example, a 15-pixel font gives rows of at least 23.
            taxonomyTree.ItemHeight = Math.Max(taxonomyTree.ItemHeight, Font.Height + 8);
            taxonomyTree.AfterSelect += (_, __) => UpdateActions();
            layout.Controls.Add(taxonomyTree, 0, 1);

            var actions = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 6,
                Padding = new Padding(0, 10, 0, 0)
            };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104));
            // The 250-pixel column holds the progress bar; the percent column after it fills the
            // remaining width and pushes Close to the right edge.
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 250));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
            ConfigureActionButton(installButton, "Install");
            ConfigureActionButton(removeButton, "Remove");
            ConfigureActionButton(reinstallButton, "Reinstall");
            ConfigureActionButton(closeButton, "Close");
            installButton.Click += async (_, __) => await RunTaxonomyOperation("install");
            removeButton.Click += async (_, __) => await RunTaxonomyOperation("remove");
            reinstallButton.Click += async (_, __) => await RunTaxonomyOperation("reinstall");
            closeButton.Click += (_, __) => Close();
            progressBar.Dock = DockStyle.Fill;
            progressBar.Margin = new Padding(8, 5, 8, 5);
            progressBar.Visible = false;
            // All three actions start disabled and are enabled only by UpdateActions once a
            // taxonomy node is selected.
            installButton.Enabled = removeButton.Enabled = reinstallButton.Enabled = false;
            actions.Controls.Add(installButton, 0, 0);
            actions.Controls.Add(removeButton, 1, 0);
            actions.Controls.Add(reinstallButton, 2, 0);
            actions.Controls.Add(progressBar, 3, 0);
            actions.Controls.Add(closeButton, 5, 0);
            layout.Controls.Add(actions, 0, 2);

            Controls.Add(layout);
        }

        private async Task RefreshTaxonomies()
        {
            if (refreshing)
            {
                return;
            }

            refreshing = true;
            SetBusy(true, "Loading taxonomies...");
            try
            {
                // LoadRegistry runs on the thread pool. The await resumes on the UI thread through
                // the form's synchronization context, so the tree can be edited afterwards. If
                // LoadRegistry throws, the old tree stays because clearing happens only after it
                // returns.
                var registry = await Task.Run(taxonomyManager.LoadRegistry);
                // BeginUpdate suppresses repainting while every node is rebuilt; EndUpdate sits in
                // the finally block, so painting resumes even if building fails.
                taxonomyTree.BeginUpdate();
                try
                {
                    taxonomyTree.Nodes.Clear();
                    taxonomyByNode.Clear();

                    // Empty or null publishers and families are grouped under placeholder names.
                    // LINQ GroupBy keeps groups in order of first appearance in the registry.
                    foreach (var publisher in registry.Taxonomies.GroupBy(t => string.IsNullOrEmpty(t.Publisher) ? "Unknown publisher" : t.Publisher))
                    {
                        var publisherNode = taxonomyTree.Nodes.Add("folder", publisher.Key, "folder");
                        publisherNode.SelectedImageKey = "folder";
                        foreach (var family in publisher.GroupBy(t => string.IsNullOrEmpty(t.Family) ? "Unknown family" : t.Family))
                        {
                            var familyNode = publisherNode.Nodes.Add("folder", family.Key, "folder");
                            familyNode.SelectedImageKey = "folder";
                            // Within a family, taxonomies with the highest sort key come first.
                            foreach (var taxonomy in family.OrderByDescending(TaxonomyOrder.SortKey))
                            {
                                // The same key serves as image and selected image, so a node's
                                // icon does not change when it is selected.
                                var taxonomyKey = taxonomy.Installed ? "installed" : "uninstalled";
                                var node = familyNode.Nodes.Add(taxonomyKey, TaxonomyText(taxonomy), taxonomyKey);
                                node.SelectedImageKey = taxonomyKey;
                                taxonomyByNode[node] = taxonomy;
                                foreach (var entrypoint in taxonomy.Entrypoints)
                                {
                                    node.Nodes.Add("entrypoint", $"{EntrypointDisplayName(entrypoint)} [{entrypoint.Version}]", "entrypoint").SelectedImageKey = "entrypoint";
                                }
                            }
                        }
                    }

                    ExpandToTaxonomyLevel();
                }
                finally
                {
                    taxonomyTree.EndUpdate();
                }

                ScrollTaxonomyTreeToTop();
                loaded = true;
                statusLabel.Text = $"Loaded {registry.Taxonomies.Count} taxonomies from registry {registry.RegistryVersion}";
            }
            catch (Exception ex)
            {
                // A load failure is reported in a message box and not rethrown. loaded stays
                // unchanged, so a failed first load still allows Refresh to retry.
                MessageBox.Show(this, ex.Message, "Taxonomy Registry Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                statusLabel.Text = "Could not load taxonomies";
            }
            finally
            {
                refreshing = false;
                // Passing the current status text keeps either the loaded count or the error
                // message while the busy state is cleared.
                SetBusy(false, statusLabel.Text);
            }
        }

        private async Task RunTaxonomyOperation(string operation)
        {
            // Does nothing unless the selected node is a taxonomy node; folder and entrypoint
            // nodes have no mapping.
            if (taxonomyTree.SelectedNode == null || !taxonomyByNode.TryGetValue(taxonomyTree.SelectedNode, out var taxonomy))
            {
                return;
            }

            SetBusy(true, $"{operation}...");
            // The bar is shown only for install and reinstall, the operations whose download
            // progress feeds it through the manager's callback.
            progressBar.Visible = operation == "install" || operation == "reinstall";
            try
            {
                // Any operation string other than install or remove runs a reinstall. The taxonomy
                // captured at the start is used even if the selection changes while the task runs.
                var result = operation == "install"
                    ? await Task.Run(() => taxonomyManager.InstallTaxonomy(taxonomy.Family, taxonomy.Version, false))
                    : operation == "remove"
                        ? await Task.Run(() => taxonomyManager.RemoveTaxonomy(taxonomy.Family, taxonomy.Version))
                        : await Task.Run(() => taxonomyManager.ReinstallTaxonomy(taxonomy.Family, taxonomy.Version));
                progressBar.Visible = false;

                // A failed result is shown to the user, yet the event is still raised and the
                // registry still reloaded, so listeners see failures too.
                if (!result.Success)
                {
                    MessageBox.Show(this, result.Message, "Taxonomy Operation", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                TaxonomyOperationCompleted?.Invoke(this, new TaxonomyOperationCompletedEventArgs(operation, taxonomy, result));
                statusLabel.Text = result.Message;
                // The reload sets and clears the busy state itself and replaces the status text
                // with its own; the finally block then clears busy again.
                await RefreshTaxonomies();
            }
            finally
            {
                // Runs even when the operation throws, so the bar is hidden and the buttons and
                // cursor return to normal.
                progressBar.Visible = false;
                SetBusy(false, statusLabel.Text);
            }
        }

        /// <summary>
        /// Install is offered only for uninstalled taxonomies; remove and reinstall only for
        /// installed ones; none while busy.
        /// </summary>
        private void UpdateActions()
        {
            Taxonomy taxonomy = null;
            // When busy is true, evaluation stops before TryGetValue, so taxonomy stays null and
            // all three buttons become disabled.
            var selected = !busy && taxonomyTree.SelectedNode != null && taxonomyByNode.TryGetValue(taxonomyTree.SelectedNode, out taxonomy);
            installButton.Enabled = selected && taxonomy != null && !taxonomy.Installed;
            removeButton.Enabled = selected && taxonomy != null && taxonomy.Installed;
            reinstallButton.Enabled = selected && taxonomy != null && taxonomy.Installed;
        }

        private void SetBusy(bool busy, string message)
        {
            // The parameter has the same name as the field, so the field must be assigned through
            // this.
            this.busy = busy;
            refreshButton.Enabled = !busy;
            // The actions are always disabled first. They are re-evaluated only when leaving the
            // busy state, so none stays enabled during work.
            installButton.Enabled = removeButton.Enabled = reinstallButton.Enabled = false;
            statusLabel.Text = message;
            Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
            if (!busy)
            {
                UpdateActions();
            }
        }

        /// <summary>
        /// Leaves publishers and families expanded and taxonomy nodes collapsed, so the list shows
        /// every taxonomy with its entrypoints hidden until the user opens one.
        /// </summary>
        private void ExpandToTaxonomyLevel()
        {
            foreach (TreeNode publisherNode in taxonomyTree.Nodes)
            {
                publisherNode.Expand();
                foreach (TreeNode familyNode in publisherNode.Nodes)
                {
                    familyNode.Expand();
                    foreach (TreeNode taxonomyNode in familyNode.Nodes)
                    {
                        taxonomyNode.Collapse();
                    }
                }
            }
        }

        private void ScrollTaxonomyTreeToTop()
        {
            if (taxonomyTree.Nodes.Count > 0)
            {
                // Setting TopNode scrolls the view so the first publisher is at the top after a
                // rebuild.
                taxonomyTree.TopNode = taxonomyTree.Nodes[0];
            }
        }

        /// <summary>
        /// The image keys must match the keys RefreshTaxonomies assigns to nodes: folder,
        /// entrypoint, installed and uninstalled.
        /// </summary>
        private void ConfigureTaxonomyIcons()
        {
            taxonomyIcons.ColorDepth = ColorDepth.Depth32Bit;
            taxonomyIcons.ImageSize = new Size(16, 16);
            taxonomyIcons.Images.Add("folder", CreateFolderIcon());
            taxonomyIcons.Images.Add("entrypoint", CreateCircleIcon(Color.FromArgb(90, 112, 135), "i"));
            // Empty text gives a plain grey circle with no letter.
            taxonomyIcons.Images.Add("uninstalled", CreateCircleIcon(Color.FromArgb(145, 151, 158), ""));
            taxonomyIcons.Images.Add("installed", CreateInstalledIcon());
        }

        private static void ConfigureActionButton(Button button, string text)
        {
            button.Text = text;
            button.Dock = DockStyle.Fill;
            button.Margin = new Padding(0, 2, 8, 2);
        }

        private Bitmap CreateFolderIcon()
        {
            var bitmap = new Bitmap(16, 16);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (var brush = new SolidBrush(Color.FromArgb(92, 112, 134)))
                {
                    // A 13 by 10 body plus a smaller tab above its left side draws a folder shape.
                    graphics.FillRectangle(brush, 2, 5, 13, 10);
                    graphics.FillRectangle(brush, 3, 3, 6, 4);
                }
            }

            return bitmap;
        }

        private Bitmap CreateInstalledIcon()
        {
            // Starts from a green circle and draws a white check mark over it.
            var bitmap = CreateCircleIcon(Color.FromArgb(35, 150, 80), "");
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (var pen = new Pen(Color.White, 2)
                {
                    StartCap = LineCap.Round,
                    EndCap = LineCap.Round
                })
                {
                    graphics.DrawLines(pen, new[] { new Point(5, 8), new Point(7, 10), new Point(12, 5) });
                }
            }

            return bitmap;
        }

        private Bitmap CreateCircleIcon(Color color, string text)
        {
            var bitmap = new Bitmap(16, 16);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (var brush = new SolidBrush(color))
                {
                    // The circle is 12 pixels wide with a 2-pixel inset on each side of the
                    // 16-pixel bitmap.
                    graphics.FillEllipse(brush, 2, 2, 12, 12);
                    if (text.Length > 0)
                    {
                        using (var font = new Font(FontFamily.GenericSansSerif, 9, FontStyle.Bold, GraphicsUnit.Pixel))
                        using (var textBrush = new SolidBrush(Color.White))
                        {
                            var size = graphics.MeasureString(text, font);
                            // Text is centred by its measured size and lifted half a pixel. For
                            // example, a measured width of 6 gives x = (16 - 6) / 2 = 5.
                            graphics.DrawString(text, font, textBrush, (16 - size.Width) / 2f, (16 - size.Height) / 2f - 0.5f);
                        }
                    }
                }
            }

            return bitmap;
        }

        private void RunOnUi(Action action)
        {
            // Calls made after the form is disposed are dropped. From another thread the action is
            // posted without waiting; on the UI thread it runs at once.
            if (IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke(action);
            }
            else
            {
                action();
            }
        }

        private static string TaxonomyText(Taxonomy taxonomy)
        {
            var state = taxonomy.Installed ? "Installed" : "Not installed";
            // A taxonomy labelled Core with version 2.0 that is not installed reads "Core (2.0) -
            // Not installed".
            return $"{taxonomy.Label} ({taxonomy.Version}) - {state}";
        }

        private static string EntrypointDisplayName(TaxonomyEntrypoint entrypoint)
        {
            var name = entrypoint.Name.Trim();
            var description = entrypoint.Description.Trim();
            var identifier = name;
            // The text before the first colon becomes the identifier. The text after it serves as
            // the description only when the entrypoint's own description is empty.
            var colonIndex = name.IndexOf(':');
            if (colonIndex >= 0)
            {
                identifier = name.Substring(0, colonIndex).Trim();
                if (description.Length == 0)
                {
                    description = name.Substring(colonIndex + 1).Trim();
                }
            }

            // The description is appended in parentheses unless it is empty or equal to the
            // identifier. For example, name "full: Full set" with an empty description gives "full
            // (Full set)", while name "core" with description "core" gives "core".
            return description.Length == 0 || description == identifier
                ? identifier
                : $"{identifier} ({description})";
        }
    }

    /// <summary>
    /// Carries the operation string, the taxonomy selected when the operation started and the
    /// manager's result, whether or not the result succeeded.
    /// </summary>
    internal sealed class TaxonomyOperationCompletedEventArgs : EventArgs
    {
        public TaxonomyOperationCompletedEventArgs(string operation, Taxonomy requestedTaxonomy, TaxonomyOperationResult result)
        {
            Operation = operation;
            RequestedTaxonomy = requestedTaxonomy;
            Result = result;
        }

        public string Operation { get; }
        public Taxonomy RequestedTaxonomy { get; }
        public TaxonomyOperationResult Result { get; }
    }
}
