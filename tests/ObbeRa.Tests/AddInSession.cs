using System.Reflection;
using System.Windows.Forms;
using Microsoft.Office.Tools;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Microsoft.Office.Tools.Excel;
using ObbeRa.ExcelAddIn;
using Excel = Microsoft.Office.Interop.Excel;

namespace ObbeRa.Tests;

/// <summary>
/// Excel's part for the add-in's job tests, played as the host (stubs/Host) plays it: the
/// stand-in Excel with the add-in loaded as VSTO loads it, its ribbon, and a window holding the
/// task panes, all on one UI thread with a message loop. One session serves a whole test run.
/// The licence gate stays in force: tests start at the first call after it.
/// </summary>
internal sealed class AddInSession
{
    private static readonly Lazy<AddInSession> Shared = new(() => new AddInSession());
    private Form window;

    private AddInSession()
    {
        _ = StandInTaxonomy.Installed;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            window = new Form { Width = 1200, Height = 800 };
            window.Load += (_, _) =>
            {
                Excel = new Excel.Application(window.Handle.ToInt32());
                AddIn = new ThisAddIn(new ApplicationFactory(window), new Services(Excel));
                IEntryPoint entryPoint = AddIn;
                entryPoint.Initialize();
                entryPoint.InitializeDataBindings();
                entryPoint.FinishInitialization();
                Ribbon = new PenguinRibbon();
                Ribbon.PerformLoad();
                ready.Set();
            };
            System.Windows.Forms.Application.Run(window);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        ready.Wait();
    }

    public static AddInSession Instance => Shared.Value;
    public Excel.Application Excel { get; private set; }
    public ThisAddIn AddIn { get; private set; }
    public PenguinRibbon Ribbon { get; private set; }

    /// <summary>Runs on the UI thread, as Excel calls the add-in.</summary>
    public T Run<T>(Func<T> action) => (T)window.Invoke(action);

    public void Run(Action action) => window.Invoke(action);

    /// <summary>Starts an asynchronous job on the UI thread and waits for it, while the thread
    /// goes on pumping messages.</summary>
    public T Await<T>(Func<Task<T>> action)
    {
        var task = Run(action);
        if (!task.Wait(TimeSpan.FromMinutes(2))) throw new TimeoutException("the add-in's job did not finish");
        return task.Result;
    }

    /// <summary>Calls one of the add-in's own members by name, on the UI thread.</summary>
    public object Call(string name, params object[] arguments) => Run(() =>
    {
        var method = typeof(ThisAddIn).GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            .Single(m => m.Name == name && m.GetParameters().Length == arguments.Length);
        try
        {
            return method.Invoke(method.IsStatic ? null : AddIn, arguments);
        }
        catch (TargetInvocationException ex)
        {
            throw ex.InnerException!;
        }
    });

    /// <summary>
    /// Waits for the add-in to show a dialog that <paramref name="match"/> picks, and answers it
    /// as a user would: <paramref name="fill"/> fills it in, then it closes with the result.
    /// </summary>
    public void Answer(Func<Form, bool> match, DialogResult result, Action<Form>? fill = null)
    {
        var deadline = DateTime.UtcNow.AddMinutes(1);
        while (!Run(() =>
               {
                   var dialog = System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(form => form != window && form.Visible && match(form));
                   if (dialog is null) return false;
                   fill?.Invoke(dialog);
                   dialog.DialogResult = result;
                   return true;
               }))
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("the add-in showed no such dialog");
            Thread.Sleep(50);
        }
    }

    /// <summary>Opens a workbook in Excel, which raises WorkbookOpen, or a blank one.</summary>
    public Excel.Workbook Open(string? path = null) => Run(() => path is null ? Excel.Workbooks.Add() : Excel.Workbooks.Open(path));

    /// <summary>The ribbon button of that label, as the host shows it.</summary>
    public Microsoft.Office.Tools.Ribbon.RibbonButton Button(string label) =>
        Ribbon.Tabs.SelectMany(t => t.Groups).SelectMany(g => Items(g.Items)).OfType<Microsoft.Office.Tools.Ribbon.RibbonButton>().Single(b => b.Label == label);

    private static IEnumerable<Microsoft.Office.Tools.Ribbon.RibbonComponent> Items(IEnumerable<Microsoft.Office.Tools.Ribbon.RibbonComponent> items) =>
        items.SelectMany(item => item is Microsoft.Office.Tools.Ribbon.RibbonBox box ? Items(box.Items) : [item]);

    /// <summary>The add-in's own field of that name.</summary>
    public static T Field<T>(string name) => (T)typeof(ThisAddIn).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(Instance.AddIn);

    public static WorkbookSidePaneControl SidePane => Field<WorkbookSidePaneControl>("workbookSidePaneControl");

    /// <summary>Waits, on the UI thread's side, until <paramref name="value"/> gives something.</summary>
    public static T Until<T>(Func<T?> value) where T : class
    {
        var deadline = DateTime.UtcNow.AddMinutes(1);
        while (true)
        {
            var result = Instance.Run(value);
            if (result is not null) return result;
            if (DateTime.UtcNow > deadline) throw new TimeoutException("the add-in did not get there");
            Thread.Sleep(50);
        }
    }

    /// <summary>Waits for an asynchronous handler of the add-in to get there.</summary>
    public static void Until(Func<bool> condition) => Until(() => condition() ? "" : null);

    public static T Find<T>(Control root, string? text = null) where T : Control => All(root).OfType<T>().First(control => text is null || control.Text == text);

    public static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

    private sealed class Services(Excel.Application application) : IServiceProvider
    {
        public object GetService(Type serviceType) => serviceType == typeof(Excel.Application) ? application : null!;
    }
}
