// Stand-in for the video engine's COM interop library (MPLATFORMLib): the file and network stream
// player. It keeps the file name, formats, properties, plugins, name and play state that it is given;
// it opens and decodes nothing.
namespace MPLATFORMLib
{
    public class MFileClass : MSourceCore, IMObject, IMProps, IMFormat, IMPlugins, IMAudio
    {
        public event MEventHandler OnEventSafe;

        public void FileNameGet(out string pbsPath)
        {
            pbsPath = FileName;
        }

        /// <summary>
        /// Nothing is opened, so the position is 0.
        /// </summary>
        public void FileStateGet(out eMState peState, out double pdblPos)
        {
            peState = State;
            pdblPos = 0;
        }

        public void FileFrameGet(double dblPos, int nFlags, ref MFrame ppFrame)
        {
            ObjectFrameGet(out ppFrame, null);
        }

        public void ObjectStateGet(ref eMState peState)
        {
            peState = State;
        }

        /// <summary>
        /// Callers read the state by ref on the class and by out through IMObject.
        /// </summary>
        void IMObject.ObjectStateGet(out eMState peState)
        {
            peState = State;
        }

        /// <summary>
        /// Counts the properties set directly under the node, e.g. "file::info::x" under "file::info".
        /// </summary>
        public void PropsGetCount(string bsNode, out int pnCount)
        {
            pnCount = PropsChildren(bsNode).Count;
        }

        public void PropsGetByIndex(string bsNode, int nIndex, ref string pbsName, ref string pbsValue, ref int pbNode)
        {
            var child = PropsChildren(bsNode)[nIndex];
            pbsName = child.Key;
            pbsValue = child.Value;
            pbNode = 0;
        }
    }
}
