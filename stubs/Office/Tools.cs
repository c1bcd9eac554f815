// Stands in for the VSTO runtime's add-in plumbing (Microsoft.Office.Tools, .Tools.Excel,
// Microsoft.VisualStudio.Tools.Applications.Runtime) and the Office enums the add-in uses
// (Microsoft.Office.Core). The host drives an add-in through IEntryPoint, as VSTO does; custom
// task panes dock in the host control given to the factory.
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.VisualStudio.Tools.Applications.Runtime;

namespace Microsoft.Office.Core
{
    /// <summary>
    /// Only the right and bottom positions are defined here, while Office's enum also has left, top
    /// and floating; the pane's DockPosition setter docks any value but right at the bottom.
    /// </summary>
    public enum MsoCTPDockPosition { msoCTPDockPositionRight = 2, msoCTPDockPositionBottom = 3 }
    public enum RibbonControlSize { RibbonControlSizeRegular = 0, RibbonControlSizeLarge = 1 }
}

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StartupObjectAttribute : Attribute
    {
        public StartupObjectAttribute(int order)
        {
        }
    }

    /// <summary>The calls by which the runtime loads and unloads an add-in.</summary>
    public interface IEntryPoint
    {
        void Initialize();
        void InitializeDataBindings();
        void FinishInitialization();
        void OnShutdown();
    }
}

namespace Microsoft.Office.Tools
{
    public interface IHostItemProvider
    {
    }

    public interface ICachedDataProvider
    {
        bool IsCacheInitialized { get; }
        void FillCachedData(object component);
        void StartCaching(object component, string memberName);
        void StopCaching(object component, string memberName);
        bool IsCached(object component, string memberName);
        bool NeedsFill(object component, string memberName);
    }

    public class AddInBase : IEntryPoint
    {
        private readonly IServiceProvider serviceProvider;

        protected AddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
        {
            this.serviceProvider = serviceProvider;
        }

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        protected ICachedDataProvider DataHost => (ICachedDataProvider)serviceProvider.GetService(typeof(ICachedDataProvider));

        protected virtual void Initialize()
        {
        }

        protected virtual void InitializeDataBindings()
        {
        }

        protected virtual void FinishInitialization()
        {
        }

        protected virtual void OnStartup() => Startup?.Invoke(this, EventArgs.Empty);

        protected virtual void OnShutdown() => Shutdown?.Invoke(this, EventArgs.Empty);

        protected void BeginInit()
        {
        }

        protected void EndInit()
        {
        }

        // The host hands in its items (the Application) through the service provider.
        protected T GetHostItem<T>(Type type, string primaryCookie) => (T)serviceProvider.GetService(type);

        void IEntryPoint.Initialize() => Initialize();

        void IEntryPoint.InitializeDataBindings() => InitializeDataBindings();

        void IEntryPoint.FinishInitialization() => FinishInitialization();

        void IEntryPoint.OnShutdown() => OnShutdown();
    }

    public class Factory(Control taskPaneHost)
    {
        private readonly RibbonFactory ribbonFactory = new();

        public CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider serviceProvider, IHostItemProvider hostItemProvider, string primaryCookie, string identifier, object containerComponent) => new(taskPaneHost);

        public SmartTagCollection CreateSmartTagCollection(IServiceProvider serviceProvider, IHostItemProvider hostItemProvider, string primaryCookie, string identifier, object containerComponent) => new();

        public RibbonFactory GetRibbonFactory() => ribbonFactory;
    }

    public sealed class CustomTaskPaneCollection(Control host) : IDisposable
    {
        private readonly List<CustomTaskPane> panes = [];

        public CustomTaskPane Add(UserControl control, string title)
        {
            var pane = new CustomTaskPane(control, title, host);
            panes.Add(pane);
            return pane;
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public void Dispose() => panes.ForEach(pane => pane.Dispose());
    }

    /// <summary>A pane docked at an edge of the host, titled, hidden until made visible.</summary>
    public sealed class CustomTaskPane : IDisposable
    {
        private readonly Panel panel = new() { Visible = false, Dock = DockStyle.Right };
        // Kept apart from the panel's own Visible, which reads false while the host is hidden.
        private bool visible;

        internal CustomTaskPane(UserControl control, string title, Control host)
        {
            // Unlike Office, which shows a task pane in its own frame with its own title bar, this
            // stub builds the pane as a Panel inside the given host control, with a bold 22-pixel
            // Label on top as its title.
            panel.Controls.Add(new Label { Text = title, Dock = DockStyle.Top, Height = 22, Font = new Font(Control.DefaultFont, FontStyle.Bold) });
            control.Dock = DockStyle.Fill;
            panel.Controls.Add(control);
            control.BringToFront();
            host.Controls.Add(panel);
            // Sent to the back, the pane docks outside what the host already holds.
            panel.SendToBack();
        }

        public MsoCTPDockPosition DockPosition
        {
            set => panel.Dock = value == MsoCTPDockPosition.msoCTPDockPositionRight ? DockStyle.Right : DockStyle.Bottom;
        }

        public int Width
        {
            set => panel.Width = value;
        }

        public int Height
        {
            set => panel.Height = value;
        }

        public bool Visible
        {
            get => visible;
            set => panel.Visible = visible = value;
        }

        public void Dispose() => panel.Dispose();
    }

    public sealed class SmartTagCollection : IDisposable
    {
        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public void Dispose()
        {
        }
    }
}

namespace Microsoft.Office.Tools.Excel
{
    public class ApplicationFactory(Control taskPaneHost) : Factory(taskPaneHost)
    {
    }
}
