/*
 * Shows a modal picker that loads a taxonomy registry in the background and lists it as a tree of
 * publisher, family, taxonomy and entrypoint nodes. The constructor builds the controls, and the
 * first load starts when the window is first shown; the Refresh button runs the same load again.
 * RefreshTaxonomies rebuilds the tree together with two node-to-model maps. UpdateActions and
 * AcceptSelection read those maps to decide whether the selected node is an entrypoint. After the
 * dialog closes with OK, the caller reads SelectedTaxonomy and SelectedEntrypoint.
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
    internal sealed class TemplateEntrypointSelectionDialog : Form
    {
        /// <summary>
        /// Set for the whole of a load, so a second Refresh click while a load is running returns
        /// at once, and OK stays disabled meanwhile.
        /// </summary>
        private bool refreshing;
        /// <summary>
        /// Becomes true only after a rebuild of the tree completes without an exception.
        /// </summary>
        private bool loaded;
        private readonly TaxonomyManager taxonomyManager = new TaxonomyManager(null);
        private readonly TreeView taxonomyTree = new TreeView();
        private readonly ImageList taxonomyIcons = new ImageList();
        private readonly Button refreshButton = new Button();
        private readonly Button okButton = new Button();
        private readonly Button cancelButton = new Button();
        private readonly ProgressBar progressBar = new ProgressBar();
        private readonly Label statusLabel = new Label();
        /// <summary>
        /// Taxonomy nodes and entrypoint nodes both appear here, but only entrypoint nodes also
        /// appear in entrypointByNode, so being in both maps marks a node the user may accept;
        /// folder nodes are in neither.
        /// </summary>
        private readonly Dictionary<TreeNode, Taxonomy> taxonomyByNode = new Dictionary<TreeNode, Taxonomy>();
        private readonly Dictionary<TreeNode, TaxonomyEntrypoint> entrypointByNode = new Dictionary<TreeNode, TaxonomyEntrypoint>();

        public TemplateEntrypointSelectionDialog()
        {
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Insert Excel Template";
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MinimumSize = new Size(760, 520);
            ClientSize = new Size(900, 620);

            BuildUi();
            // Loading waits for Shown so the window is already visible, with its busy state, while
            // the registry is read.
            Shown += async (_, _) =>
            {
                if (!loaded)
                    await RefreshTaxonomies();
            };
        }

        public Taxonomy SelectedTaxonomy { get; private set; }
        public TaxonomyEntrypoint SelectedEntrypoint { get; private set; }

        private void BuildUi()
        {
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 3,
                ColumnCount = 1,
                Padding = new Padding(16)
            };
            // Three rows: a fixed 34-pixel status strip, the tree taking all remaining height, and
            // a fixed 48-pixel button strip.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

            var top = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            statusLabel.Text = "Select a taxonomy entrypoint";
            statusLabel.Dock = DockStyle.Fill;
            statusLabel.TextAlign = ContentAlignment.MiddleLeft;
            statusLabel.AutoEllipsis = true;
            refreshButton.Text = "Refresh";
            refreshButton.Dock = DockStyle.Fill;
            refreshButton.Click += async (_, _) => await RefreshTaxonomies();
            top.Controls.Add(statusLabel, 0, 0);
            top.Controls.Add(refreshButton, 1, 0);
            layout.Controls.Add(top, 0, 0);

            ConfigureTaxonomyIcons();
            taxonomyTree.Dock = DockStyle.Fill;
            taxonomyTree.HideSelection = false;
            taxonomyTree.ImageList = taxonomyIcons;
            // Keeps the default item height unless the font needs more, e.g. a 15-pixel font gives
            // at least 23 pixels per row.
            taxonomyTree.ItemHeight = Math.Max(taxonomyTree.ItemHeight, Font.Height + 8);
            taxonomyTree.AfterSelect += (_, _) => UpdateActions();
            taxonomyTree.NodeMouseDoubleClick += (_, e) =>
            {
                // Selecting the clicked node raises AfterSelect, which runs UpdateActions, so the
                // Enabled check below already reflects this node; double-clicking a folder or
                // taxonomy node does not close the dialog.
                taxonomyTree.SelectedNode = e.Node;
                if (okButton.Enabled)
                    AcceptSelection();
            };
            layout.Controls.Add(taxonomyTree, 0, 1);

            var bottom = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                Padding = new Padding(0, 10, 0, 0)
            };
            // The 250-pixel first column holds the progress bar, the percent column is empty
            // filler, and the last two columns hold OK and Cancel.
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 250f));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92f));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92f));

            progressBar.Dock = DockStyle.Fill;
            progressBar.Margin = new Padding(8, 5, 8, 5);
            progressBar.Visible = false;

            ConfigureActionButton(okButton, "OK");
            ConfigureActionButton(cancelButton, "Cancel");
            okButton.Enabled = false;
            okButton.Click += (_, _) => AcceptSelection();
            // The Cancel button closes the dialog through its DialogResult alone, with no click
            // handler.
            cancelButton.DialogResult = DialogResult.Cancel;

            bottom.Controls.Add(progressBar, 0, 0);
            bottom.Controls.Add(okButton, 2, 0);
            bottom.Controls.Add(cancelButton, 3, 0);
            layout.Controls.Add(bottom, 0, 2);

            // Enter triggers OK only while it is enabled, and Escape maps to Cancel.
            AcceptButton = okButton;
            CancelButton = cancelButton;
            Controls.Add(layout);
        }

        private async Task RefreshTaxonomies()
        {
            if (refreshing)
                return;

            refreshing = true;
            SetBusy(true, "Loading taxonomies...");

            try
            {
                // The registry is read on a thread-pool thread, and the code after the await
                // resumes on the UI thread through the Windows Forms synchronization context. If
                // LoadRegistry throws, the previous tree and maps are left untouched.
                var registry = await Task.Run(() => taxonomyManager.LoadRegistry());
                // Suppresses repainting while nodes are rebuilt; EndUpdate in the finally block
                // restores it even if building fails partway.
                taxonomyTree.BeginUpdate();
                try
                {
                    // The maps are cleared together with the nodes so that none of them keeps
                    // entries for nodes that are no longer shown.
                    taxonomyTree.Nodes.Clear();
                    taxonomyByNode.Clear();
                    entrypointByNode.Clear();

                    // Taxonomies without entrypoints are dropped, so each taxonomy node gets at
                    // least one child, and the status count covers only the kept ones.
                    var loadableTaxonomies = registry.Taxonomies
                        .Where(t => t.Entrypoints.Count > 0)
                        .ToList();

                    // GroupBy keeps keys in order of first appearance. Null or empty publishers
                    // share the "Unknown publisher" group, together with any publisher literally
                    // named that.
                    foreach (var publisherGroup in loadableTaxonomies.GroupBy(t => string.IsNullOrEmpty(t.Publisher) ? "Unknown publisher" : t.Publisher))
                    {
                        var publisherNode = taxonomyTree.Nodes.Add("folder", publisherGroup.Key, "folder");
                        publisherNode.SelectedImageKey = "folder";

                        foreach (var familyGroup in publisherGroup.GroupBy(t => string.IsNullOrEmpty(t.Family) ? "Unknown family" : t.Family))
                        {
                            var familyNode = publisherNode.Nodes.Add("folder", familyGroup.Key, "folder");
                            familyNode.SelectedImageKey = "folder";

                            // Within a family, taxonomies appear from the highest SortKey to the
                            // lowest.
                            foreach (var taxonomy in familyGroup.OrderByDescending(TaxonomyOrder.SortKey))
                            {
                                // The state string serves as the node name and as the image key,
                                // so it must match a key registered in ConfigureTaxonomyIcons.
                                var taxonomyState = taxonomy.Installed ? "installed" : "uninstalled";
                                var taxonomyNode = familyNode.Nodes.Add(taxonomyState, TaxonomyText(taxonomy), taxonomyState);
                                taxonomyNode.SelectedImageKey = taxonomyState;
                                taxonomyByNode[taxonomyNode] = taxonomy;

                                foreach (var entrypoint in taxonomy.Entrypoints)
                                {
                                    var key = "entrypoint";
                                    var entrypointNode = taxonomyNode.Nodes.Add(key, EntrypointDisplayName(entrypoint) + " [" + entrypoint.Version + "]", key);
                                    entrypointNode.SelectedImageKey = key;
                                    // Entrypoint nodes go into both maps, so accepting one yields
                                    // its owning taxonomy as well.
                                    taxonomyByNode[entrypointNode] = taxonomy;
                                    entrypointByNode[entrypointNode] = entrypoint;
                                }
                            }
                        }
                    }

                    ExpandToTaxonomyLevel();
                    loaded = true;
                    statusLabel.Text = loadableTaxonomies.Count == 0
                        ? "No taxonomies with entrypoints were found"
                        : "Loaded " + loadableTaxonomies.Count + " taxonomies with entrypoints";
                }
                finally
                {
                    taxonomyTree.EndUpdate();
                }
                // Runs after EndUpdate so the scroll position applies to the finished tree.
                ScrollTaxonomyTreeToTop();
            }
            catch (Exception exception)
            {
                MessageBox.Show(this, exception.Message, "Taxonomy Registry Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                statusLabel.Text = "Could not load taxonomies";
            }
            finally
            {
                // Cleared before SetBusy(false) so that the UpdateActions call inside it can
                // enable OK again; the current status text is passed back so it is kept.
                refreshing = false;
                SetBusy(false, statusLabel.Text);
            }
        }

        private void AcceptSelection()
        {
            // Only a node present in both maps, meaning an entrypoint node, is accepted; any other
            // node leaves the dialog open.
            if (taxonomyTree.SelectedNode == null ||
                !taxonomyByNode.TryGetValue(taxonomyTree.SelectedNode, out var taxonomy) ||
                !entrypointByNode.TryGetValue(taxonomyTree.SelectedNode, out var entrypoint))
            {
                return;
            }

            SelectedTaxonomy = taxonomy;
            SelectedEntrypoint = entrypoint;
            // Setting DialogResult on a modal form already ends it; Close does the same for a
            // non-modal one.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void UpdateActions()
        {
            var selected = taxonomyTree.SelectedNode != null &&
                taxonomyByNode.ContainsKey(taxonomyTree.SelectedNode) &&
                entrypointByNode.ContainsKey(taxonomyTree.SelectedNode);
            // OK needs an entrypoint selection and no load in progress.
            okButton.Enabled = selected && !refreshing;
        }

        private void SetBusy(bool busy, string message)
        {
            refreshButton.Enabled = !busy;
            // OK is always disabled here and can be enabled again only through UpdateActions once
            // the dialog is no longer busy.
            okButton.Enabled = false;
            progressBar.Visible = busy;
            statusLabel.Text = message;
            Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
            if (!busy)
                UpdateActions();
        }

        /// <summary>
        /// Opens the publisher and family levels but collapses taxonomy nodes, so entrypoints stay
        /// hidden until the user expands a taxonomy.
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
                        taxonomyNode.Collapse();
                }
            }
        }

        private void ScrollTaxonomyTreeToTop()
        {
            if (taxonomyTree.Nodes.Count > 0)
                taxonomyTree.TopNode = taxonomyTree.Nodes[0];
        }

        private void ConfigureTaxonomyIcons()
        {
            taxonomyIcons.ColorDepth = ColorDepth.Depth32Bit;
            taxonomyIcons.ImageSize = new Size(16, 16);
            // These four keys are the image keys used for nodes in RefreshTaxonomies.
            taxonomyIcons.Images.Add("folder", CreateFolderIcon());
            taxonomyIcons.Images.Add("entrypoint", CreateCircleIcon(Color.FromArgb(90, 112, 135), "i"));
            // The empty text gives a plain grey circle with no letter.
            taxonomyIcons.Images.Add("uninstalled", CreateCircleIcon(Color.FromArgb(145, 151, 158), ""));
            taxonomyIcons.Images.Add("installed", CreateInstalledIcon());
        }

        private static void ConfigureActionButton(Button button, string text)
        {
            button.Text = text;
            button.Dock = DockStyle.Fill;
            button.Margin = new Padding(0, 2, 8, 2);
        }

        /// <summary>
        /// Draws a 13x10 body at (2,5) with a 6x4 tab at (3,3) that overlaps its top edge, in one
        /// colour.
        /// </summary>
        private Bitmap CreateFolderIcon()
        {
            var bitmap = new Bitmap(16, 16);
            using (var graphics = Graphics.FromImage(bitmap))
            using (var brush = new SolidBrush(Color.FromArgb(92, 112, 134)))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.FillRectangle(brush, 2, 5, 13, 10);
                graphics.FillRectangle(brush, 3, 3, 6, 4);
            }

            return bitmap;
        }

        private Bitmap CreateInstalledIcon()
        {
            // Starts from a plain green circle and draws a white check mark over it, from (5,8)
            // down to (7,10) and up to (12,5).
            var bitmap = CreateCircleIcon(Color.FromArgb(35, 150, 80), "");
            using (var graphics = Graphics.FromImage(bitmap))
            using (var pen = new Pen(Color.White, 2f))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                graphics.DrawLines(pen, new[]
                {
                    new Point(5, 8),
                    new Point(7, 10),
                    new Point(12, 5)
                });
            }

            return bitmap;
        }

        /// <summary>
        /// Fills a 12-pixel circle inset 2 pixels inside the 16-pixel bitmap. If text is given, it
        /// is centred from its measured size; e.g. a width of 6 gives x = (16 - 6) / 2 = 5, and the
        /// extra -0.5 lifts it half a pixel. Empty text skips creating the font.
        /// </summary>
        private Bitmap CreateCircleIcon(Color color, string text)
        {
            var bitmap = new Bitmap(16, 16);
            using (var graphics = Graphics.FromImage(bitmap))
            using (var brush = new SolidBrush(color))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.FillEllipse(brush, 2, 2, 12, 12);
                if (text.Length > 0)
                {
                    using (var font = new Font(FontFamily.GenericSansSerif, 9f, FontStyle.Bold, GraphicsUnit.Pixel))
                    using (var textBrush = new SolidBrush(Color.White))
                    {
                        var size = graphics.MeasureString(text, font);
                        graphics.DrawString(text, font, textBrush, (16 - size.Width) / 2, (16 - size.Height) / 2 - 0.5f);
                    }
                }
            }

            return bitmap;
        }

        private static string TaxonomyText(Taxonomy taxonomy)
        {
            // E.g. label "X", version "2", not installed gives "X (2) - Not installed".
            return taxonomy.Label + " (" + taxonomy.Version + ") - " + (taxonomy.Installed ? "Installed" : "Not installed");
        }

        /// <summary>
        /// Splits Name at its first colon: the part before it is always shown, and the part after
        /// it is used only when Description is empty. E.g. Name "abc: Report" with Description ""
        /// gives "abc (Report)"; Name "abc" with Description "abc" gives just "abc".
        /// </summary>
        private static string EntrypointDisplayName(TaxonomyEntrypoint entrypoint)
        {
            var rawName = entrypoint.Name.Trim();
            var rawDescription = entrypoint.Description.Trim();
            var namespaceValue = rawName;
            var separatorIndex = rawName.IndexOf(':');
            if (separatorIndex >= 0)
            {
                namespaceValue = rawName.Substring(0, separatorIndex).Trim();
                if (rawDescription.Length == 0)
                    rawDescription = rawName.Substring(separatorIndex + 1).Trim();
            }

            // A description that repeats the name is dropped, so the output never shows the same
            // text twice.
            if (rawDescription.Length == 0 || rawDescription == namespaceValue)
                return namespaceValue;

            return namespaceValue + " (" + rawDescription + ")";
        }
    }
}
