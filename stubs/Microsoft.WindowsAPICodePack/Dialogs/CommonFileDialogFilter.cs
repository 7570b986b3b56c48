// Stand-in for the Windows API code pack's dialog filter: a label and its extensions (".si", "si" or "*.si",
// several split by ',' or ';').
using System.Linq;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public class CommonFileDialogFilter
    {
        private readonly string displayName;
        private readonly string[] extensions;

        public CommonFileDialogFilter(string displayName, string extensionList)
        {
            this.displayName = displayName;
            extensions = extensionList.Split(',', ';')
                .Select(e => "*." + e.Trim().TrimStart('*').TrimStart('.'))
                .ToArray();
        }

        /// <summary>
        /// The filter in the form WPF's dialogs take: "Label|*.a;*.b".
        /// </summary>
        internal string ToFilterString() => displayName + "|" + string.Join(";", extensions);
    }
}
