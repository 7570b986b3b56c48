// Stand-in for the video engine's character generator COM interop library (MLCHARGENLib): the
// character generator's interface, as the overlays call it.
namespace MLCHARGENLib
{
    /// <summary>
    /// Declares fewer members than the engine's interface, so calls such as AddNewTextItem are
    /// reachable only on CoMLCharGenClass here.
    /// </summary>
    public interface CoMLCharGen
    {
        void CompositionsLoadAll(string bsDescription, int nFlags);
        void CompositionsDisplay(string bsCompositionID, string bsParam, int nFlags, int nX, int nY);
        void AddNewItem(string bsDescription, int nX, int nY, int nFlags, int bShow, ref string pbsItemID);
        void GroupAddItem(string bsItemID, int nFlags, string bsParam, ref string pbsGroupID);
        void RemoveItem(string bsItemID, int nFlags = 0);
        void ShowItem(string bsItemID, int bShow, int nFlags = 0);
        void SetItemPos(string bsItemID, int nX, int nY);
        void SetItemAlpha(string bsItemID, int nAlpha, int nFlags);
        void SetItemProperties(string bsItemID, string bsName, string bsValue, string bsParam = "", int nFlags = 0);
        void GetItemProperties(string bsItemID, string bsName, out string pbsValue);
        void TextGetProps(string bsItemID, ref CG_TEXT_PROPS pTextProps);
    }
}
