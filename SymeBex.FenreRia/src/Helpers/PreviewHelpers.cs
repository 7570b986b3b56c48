using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;

namespace SymeBex.FenreRia.Helpers
{
    public static class PreviewHelpers
    {
        /// <summary>
        /// The preview that shows the input, found by the input's engine object; null when no
        /// running preview was started on it.
        /// </summary>
        public static SoldeNiaPreview GetPreview(this IPreviewInput input)
        {
            return SoldeNiaPreview.GetPreviewOf(input.GetMObject());
        }
    }
}
