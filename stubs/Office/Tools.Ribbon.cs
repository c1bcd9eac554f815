// Stands in for the VSTO ribbon (Microsoft.Office.Tools.Ribbon): ribbons, tabs, groups, boxes,
// separators and buttons as plain objects the host shows; PerformLoad and PerformClick are how
// the host raises Load and Click, as Office does.
using Microsoft.Office.Core;

namespace Microsoft.Office.Tools.Ribbon
{
    public enum RibbonBoxStyle { Horizontal, Vertical }

    public class RibbonUIEventArgs : EventArgs
    {
    }

    public class RibbonControlEventArgs : EventArgs
    {
    }

    public delegate void RibbonUIEventHandler(object sender, RibbonUIEventArgs e);

    public delegate void RibbonControlEventHandler(object sender, RibbonControlEventArgs e);

    public class RibbonComponent
    {
        public string Name { get; set; }

        /// <summary>
        /// Empty in this stub, as are ResumeLayout and PerformLayout below; in VSTO these hold back
        /// and then apply the ribbon control's layout, but here nothing is held back or laid out.
        /// </summary>
        public void SuspendLayout()
        {
        }

        public void ResumeLayout(bool performLayout)
        {
        }

        public void PerformLayout()
        {
        }
    }

    public class RibbonTab : RibbonComponent
    {
        public string Label { get; set; }
        public IList<RibbonGroup> Groups { get; } = new List<RibbonGroup>();
    }

    public class RibbonGroup : RibbonComponent
    {
        public string Label { get; set; }
        public IList<RibbonComponent> Items { get; } = new List<RibbonComponent>();
    }

    public class RibbonBox : RibbonComponent
    {
        public RibbonBoxStyle BoxStyle { get; set; }
        public IList<RibbonComponent> Items { get; } = new List<RibbonComponent>();
    }

    public class RibbonSeparator : RibbonComponent
    {
    }

    public class RibbonButton : RibbonComponent
    {
        public event RibbonControlEventHandler Click;

        public RibbonControlSize ControlSize { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public string Label { get; set; }
        public string OfficeImageId { get; set; }
        public bool ShowImage { get; set; }

        public void PerformClick() => Click?.Invoke(this, new RibbonControlEventArgs());
    }

    public class RibbonFactory
    {
        internal List<RibbonBase> Ribbons { get; } = [];

        public RibbonTab CreateRibbonTab() => new();

        public RibbonGroup CreateRibbonGroup() => new();

        public RibbonBox CreateRibbonBox() => new();

        public RibbonSeparator CreateRibbonSeparator() => new();

        public RibbonButton CreateRibbonButton() => new();
    }

    public class RibbonBase : RibbonComponent, IDisposable
    {
        protected RibbonBase(RibbonFactory factory)
        {
            Factory = factory;
            factory.Ribbons.Add(this);
        }

        public event RibbonUIEventHandler Load;

        public RibbonFactory Factory { get; }
        public string RibbonType { get; set; }
        public IList<RibbonTab> Tabs { get; } = new List<RibbonTab>();

        public void PerformLoad() => Load?.Invoke(this, new RibbonUIEventArgs());

        public void Dispose() => Dispose(true);

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>The add-in's ribbons, each found by its type among those made from the factory.</summary>
    public class RibbonCollectionBase(RibbonFactory factory)
    {
        protected T GetRibbon<T>() where T : RibbonBase => factory.Ribbons.OfType<T>().FirstOrDefault();
    }
}
