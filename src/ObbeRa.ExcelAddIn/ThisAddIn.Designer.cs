namespace ObbeRa.ExcelAddIn
{
    /// <summary>
    /// Designer-generated access to the add-in, its factory and its ribbons.
    /// </summary>
    [System.Diagnostics.DebuggerNonUserCode()]
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
    internal sealed partial class Globals
    {
        private static ThisRibbonCollection ribbons;

        private Globals()
        {
        }

        internal static ThisAddIn ThisAddIn { get; set; }

        internal static global::Microsoft.Office.Tools.Excel.ApplicationFactory Factory { get; set; }

        internal static ThisRibbonCollection Ribbons
        {
            get
            {
                if (ribbons == null)
                {
                    ribbons = new ThisRibbonCollection(Factory.GetRibbonFactory());
                }

                return ribbons;
            }
        }
    }

    [System.Diagnostics.DebuggerNonUserCode()]
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
    internal sealed partial class ThisRibbonCollection : global::Microsoft.Office.Tools.Ribbon.RibbonCollectionBase
    {
        internal ThisRibbonCollection(global::Microsoft.Office.Tools.Ribbon.RibbonFactory factory)
            : base(factory)
        {
        }

        internal PenguinRibbon PenguinRibbon => this.GetRibbon<PenguinRibbon>();
    }
}
