// Stand-in for the video engine's COM interop library (MPLATFORMLib): an element of a mixer's scene.
// It keeps its attributes and the elements added under it.
using System.Collections.Generic;

namespace MPLATFORMLib
{
    public class MElement : IMElements
    {
        private readonly List<MElement> elements = new List<MElement>();
        private readonly string id;
        private readonly string type;
        private readonly string attributes;

        internal MElement(string id, string type, string attributes)
        {
            this.id = id;
            this.type = type;
            this.attributes = attributes;
        }

        public void ElementsAdd(string bsID, string bsType, string bsAttributes, out MElement ppElement, double dblTimeForChange = 0)
        {
            ppElement = new MElement(bsID, bsType, bsAttributes);
            lock (elements)
            {
                elements.Add(ppElement);
            }
        }
    }
}
