// Stand-in for the video engine's character generator COM interop library (MLCHARGENLib): the
// structures and enumeration the program uses.
namespace MLCHARGENLib
{
    public struct tagPOINT
    {
        public int x;
        public int y;
    }

    public struct CG_ITEM_PROPS
    {
        public tagPOINT ptPos;
    }

    public struct CG_TEXT_PROPS
    {
        public string bsTextString;
        public int nTextColor;
        public int nFontHeight;
        public int nOutlineColor;
        public double dblOutlineWidth;
    }

    public enum eCG_Align
    {
        eCG_Align_TopLeft = 0,
        eCGA_Center = 1,
    }
}
