using System.Collections.Generic;

namespace Penguin.Rendering.Excel
{
    public sealed class ExcelWorkbookWriteOptions
    {
        /// <summary>
        /// Stores the caller's collection reference as given; nothing here rejects null.
        /// </summary>
        public IReadOnlyCollection<string> IncludedTableCodes { get; set; }
    }
}
