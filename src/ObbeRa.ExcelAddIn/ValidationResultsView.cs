/*
 * Renders validation, import and plain status results as a custom-painted, scrollable list of rows
 * with collapsible groups, and raises NavigationRequested when a link inside a row is clicked.
 * Each Show or Clear method refills the flat rows list. RebuildVisibleRows then filters it into
 * visibleRows and resizes the scroll area. OnPaint walks visibleRows with a fixed row height,
 * splits each row's text into plain and link segments, and records each link's on-screen rectangle
 * in linkHits. Mouse handlers hit-test against those rectangles, so links only respond after at
 * least one paint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Penguin.Importing;
using ObbeRa;

namespace ObbeRa.ExcelAddIn;

public sealed class ValidationResultsView : UserControl
{
    private const int RowPadX = 4;
    private const int IconSize = 14;
    private const int ToggleSize = 10;
    /// <summary>
    /// Rebuilt on every paint in client coordinates that already include the scroll offset, so it
    /// only describes the rows that were drawn last time.
    /// </summary>
    private readonly List<LinkHit> linkHits = new();
    private readonly Font boldFont;
    private readonly Font linkFont;
    /// <summary>
    /// Flat list in insertion order, where each child row directly follows its group. visibleRows
    /// is the subset whose direct parent is expanded.
    /// </summary>
    private readonly List<ResultRow> rows = new();
    private readonly List<ResultRow> visibleRows = new();

    public event EventHandler<ValidationNavigationRequestedEventArgs>? NavigationRequested;

    private enum ResultIcon { Info, Warning, Error, Success }

    /// <summary>
    /// One displayed line. Groups never have a parent and are always visible. Leaves are hidden
    /// only when their Parent group is collapsed, which gives a single level of collapsing.
    /// </summary>
    private sealed class ResultRow
    {
        private ResultRow(ResultIcon icon, string text, int indent, ResultRow? parent, string tableCode, IReadOnlyList<string> cells, bool canExpand)
        {
            Icon = icon;
            Text = text;
            Indent = indent;
            Parent = parent;
            TableCode = tableCode;
            Cells = cells;
            CanExpand = canExpand;
        }

        public ResultIcon Icon { get; }
        public string Text { get; }
        public int Indent { get; }
        public ResultRow? Parent { get; }
        public string TableCode { get; }
        public IReadOnlyList<string> Cells { get; }
        public bool CanExpand { get; }
        /// <summary>
        /// Groups start expanded, so every child is visible until its toggle is clicked.
        /// </summary>
        public bool Expanded { get; set; } = true;

        public static ResultRow Group(ResultIcon icon, string text, int indent)
        {
            return new ResultRow(icon, text, indent, null, "", Array.Empty<string>(), true);
        }

        /// <summary>
        /// Leaves are never expandable. TableCode and Cells feed link detection in LinkCandidates.
        /// </summary>
        public static ResultRow Leaf(ResultIcon icon, string text, int indent, ResultRow? parent = null, string tableCode = "", IReadOnlyList<string>? cells = null)
        {
            return new ResultRow(icon, text, indent, parent, tableCode, cells ?? Array.Empty<string>(), false);
        }

        public static ResultRow Leaf(Severity severity, string text, int indent)
        {
            return Leaf(IconFor(severity), text, indent);
        }
    }

    /// <summary>
    /// A piece of a row's text, drawn either plain or as a clickable link carrying the table and
    /// cell it navigates to.
    /// </summary>
    private sealed class TextSegment
    {
        private TextSegment(string text, bool isLink, string tableCode, string cellToken)
        {
            Text = text;
            IsLink = isLink;
            TableCode = tableCode;
            CellToken = cellToken;
        }

        public string Text { get; }
        public bool IsLink { get; }
        public string TableCode { get; }
        public string CellToken { get; }

        public static TextSegment Plain(string text)
        {
            return new TextSegment(text, false, "", "");
        }

        public static TextSegment Link(string text, string tableCode, string cellToken)
        {
            return new TextSegment(text, true, tableCode, cellToken);
        }
    }

    /// <summary>
    /// A substring of a row's text that may become a link, plus the navigation target it maps to.
    /// </summary>
    private sealed class LinkCandidate
    {
        public LinkCandidate(string token, string tableCode, string cellToken)
        {
            Token = token;
            TableCode = tableCode;
            CellToken = cellToken;
        }

        public string Token { get; }
        public string TableCode { get; }
        public string CellToken { get; }
    }

    /// <summary>
    /// The painted rectangle of one link segment, used by the mouse handlers for hit-testing and
    /// the hand cursor.
    /// </summary>
    private sealed class LinkHit
    {
        public LinkHit(Rectangle bounds, string token, string tableCode, string cellToken)
        {
            Bounds = bounds;
            Token = token;
            TableCode = tableCode;
            CellToken = cellToken;
        }

        public Rectangle Bounds { get; }
        public string Token { get; }
        public string TableCode { get; }
        public string CellToken { get; }
    }

    public ValidationResultsView()
    {
        DoubleBuffered = true;
        AutoScroll = true;
        BackColor = Color.White;
        // Both fonts derive from the control font at construction and are released in Dispose.
        boldFont = new Font(Font, FontStyle.Bold);
        linkFont = new Font(Font, FontStyle.Underline);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            boldFont.Dispose();
            linkFont.Dispose();
        }
        base.Dispose(disposing);
    }

    public void ClearResults(string status = "")
    {
        rows.Clear();
        // An empty status leaves the list with no rows at all.
        if (status.Length > 0)
            rows.Add(ResultRow.Leaf(Severity.Info, status, 0));
        RebuildVisibleRows();
        ScrollToTop();
    }

    public void ShowValidationResult(ValidationResult result)
    {
        rows.Clear();
        rows.Add(ResultRow.Leaf(result.Valid ? ResultIcon.Success : ResultIcon.Error, result.Valid ? "The XBRL instance data is valid." : "The XBRL instance data is invalid.", 0));
        // Turns green only when no evaluation was unsatisfied. The second line reports the
        // processed, satisfied and unsatisfied counts as given.
        rows.Add(ResultRow.Leaf(result.Formula.UnsatisfiedRules == 0 ? ResultIcon.Success : ResultIcon.Warning,
            $"Processed {result.Formula.ProcessedRules} additional validation rules: {result.Formula.SatisfiedRules} satisfied, {result.Formula.UnsatisfiedRules} unsatisfied evaluations.", 0));

        // Failures keyed by rule name (ordinal), so each rule row can list its own failure leaves.
        var failuresByRule = result.Formula.Unsatisfied
            .GroupBy(f => f.Rule)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        var renderedRules = new HashSet<string>(StringComparer.Ordinal);
        // Rules appear in result order if they have unsatisfied evaluations or recorded failures.
        // A rule's icon takes the worst failure severity, and falls back to the rule's own
        // severity only when it has no failures.
        foreach (var rule in result.Formula.Rules.Where(r => r.Unsatisfied > 0 || failuresByRule.ContainsKey(r.Rule)))
        {
            renderedRules.Add(rule.Rule);
            failuresByRule.TryGetValue(rule.Rule, out var failures);
            failures ??= new List<ValidationFailure>();
            AddRule(rule.Rule, rule.Satisfied, rule.Unsatisfied, failures.Count == 0 ? rule.Severity : HighestSeverity(failures.Select(f => f.Severity)), failures);
        }

        // Failures whose rule is missing from Rules still get a row, with 0 satisfied and the
        // failure count as unsatisfied. For example, 3 failures for an unlisted rule X give "Rule
        // X: 0 satisfied, 3 unsatisfied evaluations".
        foreach (var group in failuresByRule.Where(g => !renderedRules.Contains(g.Key)))
        {
            AddRule(group.Key, 0, group.Value.Count, HighestSeverity(group.Value.Select(f => f.Severity)), group.Value);
        }

        if (result.Formula.UnsatisfiedRules == 0)
            rows.Add(ResultRow.Leaf(ResultIcon.Success, "Additional filing rules check succeeded.", 0));

        RebuildVisibleRows();
        ScrollToTop();
    }

    public void ShowImportResult(string status, ImportResult import)
    {
        rows.Clear();
        rows.Add(ResultRow.Leaf(import.Success ? ResultIcon.Success : ResultIcon.Error, status, 0));
        // These detail lines are indented but have no parent, so they cannot be collapsed.
        rows.Add(ResultRow.Leaf(Severity.Info, "OutputPath: " + import.OutputPath, 1));
        rows.Add(ResultRow.Leaf(Severity.Info, "FactsWritten: " + import.FactsWritten, 1));
        rows.Add(ResultRow.Leaf(Severity.Info, "Elapsed: " + FormatElapsed(import.Elapsed), 1));
        // AddDiagnostics adds nothing for an empty list. The following check then adds a fallback
        // line instead.
        AddDiagnostics(import.Diagnostics, "Diagnostics");
        if (import.Diagnostics.Count == 0)
            rows.Add(ResultRow.Leaf(Severity.Info, import.Success ? "No diagnostics." : "Export failed without diagnostics.", 1));
        RebuildVisibleRows();
        ScrollToTop();
    }

    public void ShowText(string status, string details)
    {
        rows.Clear();
        rows.Add(ResultRow.Leaf(ResultIcon.Info, status, 0));
        if (details.Length > 0)
            rows.Add(ResultRow.Leaf(ResultIcon.Info, details, 1));
        RebuildVisibleRows();
        ScrollToTop();
    }

    /// <summary>
    /// Appends rather than replacing, so it can be called after a Show method. It rebuilds the
    /// visible rows itself for that reason.
    /// </summary>
    public void AddDiagnostics(IEnumerable<Diagnostic> diagnostics, string title)
    {
        var list = diagnostics.ToList();
        if (list.Count == 0) return;
        // The group icon shows the worst severity in the list. Each diagnostic then becomes a
        // child leaf at indent 1.
        var group = ResultRow.Group(IconFor(HighestSeverity(list.Select(d => d.Severity))), title, 0);
        rows.Add(group);
        foreach (var diagnostic in list)
        {
            var text = diagnostic.Code.Length == 0 ? diagnostic.Message : $"{diagnostic.Code}: {diagnostic.Message}";
            if (!string.IsNullOrWhiteSpace(diagnostic.File) || diagnostic.Line != 0)
                text += " (" + DiagnosticLocation(diagnostic) + ")";
            rows.Add(ResultRow.Leaf(IconFor(diagnostic.Severity), text, 1, group));
        }
        RebuildVisibleRows();
    }

    public void ScrollToTop()
    {
        // Reset once now, then again on the message loop once a handle exists, so the reset is
        // applied after messages already queued by the row change.
        AutoScrollPosition = Point.Empty;
        if (IsHandleCreated)
        {
            BeginInvoke(new Action(() =>
            {
                AutoScrollPosition = Point.Empty;
            }));
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        linkHits.Clear();
        // AutoScrollPosition.Y is zero or negative, so starting here maps virtual row positions to
        // client coordinates.
        var y = AutoScrollPosition.Y;
        foreach (var row in visibleRows)
        {
            var height = RowHeight(row);
            // Rows entirely outside the client area are skipped, but y still advances so later
            // rows land in the right place.
            if (y + height >= 0 && y <= Height)
                DrawRow(e.Graphics, row, y, height);
            y += height;
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Subtracting the (non-positive) scroll offset converts the click to the virtual
        // coordinates RowAt expects.
        var row = RowAt(e.Y - AutoScrollPosition.Y);
        if (row is null) return;
        var rowBounds = new Rectangle(0, RowTop(row) + AutoScrollPosition.Y, Width, RowHeight(row));
        var toggle = ToggleBounds(row, rowBounds.Y);
        // The toggle is tested before links, and a toggle click only flips Expanded and rebuilds,
        // without raising navigation.
        if (row.CanExpand && toggle.Contains(e.Location))
        {
            row.Expanded = !row.Expanded;
            RebuildVisibleRows();
            return;
        }
        // Uses the rectangles from the most recent paint. If several overlap, the first one drawn
        // wins.
        var link = linkHits.FirstOrDefault(h => h.Bounds.Contains(e.Location));
        if (link is not null)
            NavigationRequested?.Invoke(this, new ValidationNavigationRequestedEventArgs(link.Token, link.TableCode, link.CellToken));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        Cursor = linkHits.Any(h => h.Bounds.Contains(e.Location)) ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Recomputes the scroll extent and forces a repaint at the new size.
        RebuildVisibleRows();
    }

    private void AddRule(string rule, int satisfied, int unsatisfied, Severity severity, List<ValidationFailure> failures)
    {
        // A collapsible group at indent 1. Its failures become leaves at indent 2 that carry the
        // failure's table code and cells for linking.
        var ruleRow = ResultRow.Group(IconFor(severity), $"Rule {rule}: {satisfied} satisfied, {unsatisfied} unsatisfied evaluations", 1);
        rows.Add(ruleRow);
        foreach (var failure in failures)
        {
            // A blank message falls back to the rule name plus its severity in brackets.
            var text = string.IsNullOrWhiteSpace(failure.Message) ? failure.Rule + " [" + failure.Severity.ToTitleString() + "]" : failure.Message;
            rows.Add(ResultRow.Leaf(IconFor(failure.Severity), text, 2, ruleRow, failure.Table, failure.Cells));
        }
    }

    private void DrawRow(Graphics g, ResultRow row, int y, int height)
    {
        // Layout is padding plus 18 pixels per indent level, then 14 for the toggle slot, then 19
        // past the icon. For example, indent 2 places the toggle at x=40, the icon at 54 and the
        // text at 73.
        var x = RowPadX + row.Indent * 18;
        if (row.CanExpand)
            DrawToggle(g, ToggleBounds(row, y), row.Expanded);
        x += IconSize;
        DrawIcon(g, row.Icon, new Rectangle(x, y + (height - IconSize) / 2, IconSize, IconSize));
        x += 19;
        // Text is inset 2 pixels at top and bottom. Link hit rectangles use this reduced height.
        DrawTextSegments(g, row, x, y + 2, height - 4);
    }

    private void DrawTextSegments(Graphics g, ResultRow row, int x, int y, int height)
    {
        var segments = SegmentsFor(row);
        var currentX = x;
        foreach (var segment in segments)
        {
            // Links are underlined. Group rows use bold and leaves use the control font.
            var font = segment.IsLink ? linkFont : row.CanExpand ? boldFont : Font;
            var color = segment.IsLink ? Color.FromArgb(0, 90, 200) : ForeColor;
            TextRenderer.DrawText(g, segment.Text, font, new Point(currentX, y), color, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
            // Each segment is measured with the same flags it was drawn with, so consecutive
            // segments butt together without gaps.
            var size = TextRenderer.MeasureText(g, segment.Text, font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
            if (segment.IsLink)
                linkHits.Add(new LinkHit(new Rectangle(currentX, y, size.Width, height), segment.Text, segment.TableCode, segment.CellToken));
            currentX += size.Width;
        }
    }

    private IReadOnlyList<TextSegment> SegmentsFor(ResultRow row)
    {
        var segments = new List<TextSegment>();
        var candidates = LinkCandidates(row);
        if (candidates.Count == 0)
        {
            segments.Add(TextSegment.Plain(row.Text));
            return segments;
        }

        var cursor = 0;
        // Candidates are ordered by first occurrence, with the longer token first on ties, so a
        // full coordinate wins over a table code at the same position. Each search starts at the
        // cursor, so a token overlapped by an earlier link either matches a later occurrence or is
        // skipped.
        foreach (var candidate in candidates.OrderBy(c => row.Text.IndexOf(c.Token, StringComparison.Ordinal)).ThenByDescending(c => c.Token.Length))
        {
            var index = row.Text.IndexOf(candidate.Token, cursor, StringComparison.Ordinal);
            if (index < 0) continue;
            if (index > cursor)
                segments.Add(TextSegment.Plain(row.Text.Substring(cursor, index - cursor)));
            segments.Add(TextSegment.Link(candidate.Token, candidate.TableCode, candidate.CellToken));
            cursor = index + candidate.Token.Length;
        }
        if (cursor < row.Text.Length)
            segments.Add(TextSegment.Plain(row.Text.Substring(cursor)));
        return segments;
    }

    /// <summary>
    /// Gathers possible links in priority order: the row's table code, each cell and its comma
    /// parts, table-qualified coordinates found in the text, then short letter-and-digit
    /// references.
    /// </summary>
    private static List<LinkCandidate> LinkCandidates(ResultRow row)
    {
        var candidates = new List<LinkCandidate>();
        if (row.TableCode.Length > 0)
            candidates.Add(new LinkCandidate(row.TableCode, row.TableCode, ""));
        foreach (var cell in row.Cells)
        {
            if (cell.Length == 0) continue;
            candidates.Add(new LinkCandidate(cell, TableCodeFromCoordinate(cell, row.TableCode), cell));
            // Each comma-separated part of a cell links to the whole cell token, so clicking any
            // part navigates to the same cell.
            foreach (var part in cell.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0))
                candidates.Add(new LinkCandidate(part, TableCodeFromCoordinate(cell, row.TableCode), cell));
        }
        // Matches a table code followed by ",r<digits>,c<digits>". The table part needs a letter,
        // an underscore and a two-digit pair split by a dot, for example "T_01.00,r010,c020".
        foreach (var match in Regex.Matches(row.Text, @"\b[A-Z][A-Z0-9_]*_[0-9]{2}\.[0-9]{2}(?:\.[A-Z0-9]+)?,r[0-9]+,c[0-9]+\b", RegexOptions.IgnoreCase).Cast<Match>())
            candidates.Add(new LinkCandidate(match.Value, TableCodeFromCoordinate(match.Value, row.TableCode), match.Value));
        // The same table prefix, followed by two or three bare numbers separated by commas.
        foreach (var match in Regex.Matches(row.Text, @"\b[A-Z][A-Z0-9_]*_[0-9]{2}\.[0-9]{2}(?:\.[A-Z0-9]+)?,[0-9]+,[0-9]+(?:,[0-9]+)?\b", RegexOptions.IgnoreCase).Cast<Match>())
            candidates.Add(new LinkCandidate(match.Value, TableCodeFromCoordinate(match.Value, row.TableCode), match.Value));
        // Case-sensitive. It matches one to three uppercase letters followed by up to seven
        // digits, and keeps the row's table code as the target.
        foreach (var match in Regex.Matches(row.Text, @"[A-Z]{1,3}\d{1,7}").Cast<Match>())
            candidates.Add(new LinkCandidate(match.Value, row.TableCode, match.Value));

        // Duplicate tokens keep the first candidate, so earlier sources decide the target. Tokens
        // absent from the text are dropped.
        return candidates
            .GroupBy(c => c.Token, StringComparer.Ordinal)
            .Select(g => g.First())
            .Where(c => row.Text.IndexOf(c.Token, StringComparison.Ordinal) >= 0)
            .ToList();
    }

    /// <summary>
    /// Takes the text before the first comma, with brackets and parentheses trimmed. For example,
    /// "[C_01.00],r010,c010" gives "C_01.00". With no comma, a leading comma, or a prefix that
    /// fails LooksLikeTableCode, the fallback is returned.
    /// </summary>
    private static string TableCodeFromCoordinate(string token, string fallback)
    {
        var coordinateStart = token.IndexOf(',');
        if (coordinateStart <= 0) return fallback;
        var prefix = token.Substring(0, coordinateStart).Trim().Trim('[', ']', '(', ')');
        if (!LooksLikeTableCode(prefix)) return fallback;
        return prefix;
    }

    private static bool LooksLikeTableCode(string value)
    {
        // Anchored only at the start, so trailing characters after the two-digit pair are allowed.
        return Regex.IsMatch(value, @"^[A-Z][A-Z0-9_]*_[0-9]{2}\.[0-9]{2}", RegexOptions.IgnoreCase);
    }

    private void DrawToggle(Graphics g, Rectangle bounds, bool expanded)
    {
        using var pen = new Pen(Color.Black);
        g.DrawRectangle(pen, bounds);
        // The horizontal bar is always drawn. The vertical bar is added only when collapsed,
        // turning the minus into a plus.
        g.DrawLine(pen, bounds.Left + 2, bounds.Top + bounds.Height / 2, bounds.Right - 2, bounds.Top + bounds.Height / 2);
        if (!expanded)
            g.DrawLine(pen, bounds.Left + bounds.Width / 2, bounds.Top + 2, bounds.Left + bounds.Width / 2, bounds.Bottom - 2);
    }

    private void DrawIcon(Graphics g, ResultIcon icon, Rectangle bounds)
    {
        switch (icon)
        {
            case ResultIcon.Success:
                using (var brush = new SolidBrush(Color.FromArgb(0, 190, 0)))
                using (var pen = new Pen(Color.White, 2))
                {
                    g.FillEllipse(brush, bounds);
                    g.DrawLines(pen, new[] { new Point(bounds.Left + 3, bounds.Top + 7), new Point(bounds.Left + 6, bounds.Top + 10), new Point(bounds.Right - 3, bounds.Top + 4) });
                }
                break;
            case ResultIcon.Warning:
                using (var brush = new SolidBrush(Color.FromArgb(242, 180, 0)))
                using (var pen = new Pen(Color.FromArgb(120, 90, 0)))
                using (var textBrush = new SolidBrush(Color.Black))
                {
                    var points = new[] { new Point(bounds.Left + bounds.Width / 2, bounds.Top), new Point(bounds.Right, bounds.Bottom - 1), new Point(bounds.Left, bounds.Bottom - 1) };
                    g.FillPolygon(brush, points);
                    g.DrawPolygon(pen, points);
                    g.DrawString("!", boldFont, textBrush, bounds.Left + 4, bounds.Top + 1);
                }
                break;
            case ResultIcon.Error:
                DrawCircleText(g, bounds, Color.FromArgb(210, 45, 45), "x");
                break;
            // Info and any other value get the blue "i" circle.
            default:
                DrawCircleText(g, bounds, Color.FromArgb(25, 103, 210), "i");
                break;
        }
    }

    private void DrawCircleText(Graphics g, Rectangle bounds, Color color, string text)
    {
        using var brush = new SolidBrush(color);
        using var textBrush = new SolidBrush(Color.White);
        g.FillEllipse(brush, bounds);
        var size = g.MeasureString(text, boldFont);
        // The glyph is centred from its measured size and nudged up one pixel.
        g.DrawString(text, boldFont, textBrush, bounds.Left + (bounds.Width - size.Width) / 2, bounds.Top + (bounds.Height - size.Height) / 2 - 1);
    }

    private Rectangle ToggleBounds(ResultRow row, int y)
    {
        // Shares the left edge with DrawRow's toggle position and is centred vertically. For
        // example, a 20-pixel row puts the 10-pixel box 5 pixels down.
        return new Rectangle(RowPadX + row.Indent * 18, y + (RowHeight(row) - ToggleSize) / 2, ToggleSize, ToggleSize);
    }

    /// <summary>
    /// Walks the visible rows in virtual coordinates and returns null below the last row.
    /// </summary>
    private ResultRow? RowAt(int virtualY)
    {
        var y = 0;
        foreach (var row in visibleRows)
        {
            var height = RowHeight(row);
            if (virtualY >= y && virtualY < y + height) return row;
            y += height;
        }
        return null;
    }

    private int RowTop(ResultRow target)
    {
        var y = 0;
        foreach (var row in visibleRows)
        {
            if (ReferenceEquals(row, target)) return y;
            y += RowHeight(row);
        }
        // Returns 0 when the row is not visible.
        return 0;
    }

    private int RowHeight(ResultRow row)
    {
        // Every row has the same height, so the row argument is not used. The height is at least
        // 20 pixels.
        return Math.Max(Font.Height + 6, 20);
    }

    private void RebuildVisibleRows()
    {
        visibleRows.Clear();
        foreach (var row in rows)
        {
            if (row.Parent is null || row.Parent.Expanded)
                visibleRows.Add(row);
        }
        // Width 0 disables horizontal scrolling. Height is the total row height plus a small
        // bottom margin.
        AutoScrollMinSize = new Size(0, visibleRows.Sum(RowHeight) + RowPadX);
        Invalidate();
    }

    /// <summary>
    /// Anything other than Info or Warning is shown with the error icon.
    /// </summary>
    private static ResultIcon IconFor(Severity severity) => severity switch
    {
        Severity.Info => ResultIcon.Info,
        Severity.Warning => ResultIcon.Warning,
        _ => ResultIcon.Error
    };

    /// <summary>
    /// Returns as soon as an Error is seen. An empty sequence yields Info.
    /// </summary>
    private static Severity HighestSeverity(IEnumerable<Severity> severities)
    {
        var max = Severity.Info;
        foreach (var severity in severities)
        {
            if (severity == Severity.Error)
                return Severity.Error;
            if (severity == Severity.Warning)
                max = Severity.Warning;
        }
        return max;
    }

    private static string FormatElapsed(TimeSpan elapsed)
    {
        // For example, 1.5 seconds formats as "1.5 s" and 250.4 milliseconds as "250 ms".
        return elapsed.TotalSeconds >= 1
            ? $"{elapsed.TotalSeconds:0.###} s"
            : $"{elapsed.TotalMilliseconds:0} ms";
    }

    private static string DiagnosticLocation(Diagnostic diagnostic)
    {
        var location = diagnostic.File;
        if (diagnostic.Line != 0)
        {
            location += ":" + diagnostic.Line;
            if (diagnostic.Column != 0)
                location += ":" + diagnostic.Column;
        }
        return location;
    }
}
