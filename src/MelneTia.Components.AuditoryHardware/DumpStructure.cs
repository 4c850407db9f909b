/*
 * Builds a tree for display. Each node holds a name, an index, its field values as word offset and
 * value pairs in the order added, and its child nodes. Fields and SubStructures hand out the live
 * lists, so changes made through them alter this node.
 */
using System.Collections.Generic;

namespace MelneTia.Components.AuditoryHardware
{
    /// <summary>
    /// A readable dump of DSP parameters: a named structure with its field values and sub-structures.
    /// </summary>
    public class DumpStructure
    {
        /// <summary>
        /// Duplicate offsets are kept; nothing here sorts or merges them.
        /// </summary>
        private readonly List<KeyValuePair<int, short>> fields = new List<KeyValuePair<int, short>>();
        private readonly List<DumpStructure> subStructures = new List<DumpStructure>();

        public DumpStructure(string name, int index)
        {
            Name = name;
            Index = index;
        }

        public string Name { get; set; }

        public int Index { get; private set; }

        public IList<KeyValuePair<int, short>> Fields
        {
            get { return fields; }
        }

        public IList<DumpStructure> SubStructures
        {
            get { return subStructures; }
        }

        public void AddField(int offset, short value)
        {
            fields.Add(new KeyValuePair<int, short>(offset, value));
        }

        public void AddSubStructure(DumpStructure structure)
        {
            subStructures.Add(structure);
        }
    }
}
