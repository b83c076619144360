/*
 * Holds one function's name, its list of basic blocks and its source range, which starts as an
 * empty Location and can only be replaced from inside the assembly.
 */
using AX.Text;
using System.Collections.Generic;

namespace Target.AxUnit
{
    /**
     * A struct that holds the information of one function.
     */
    internal class FunctionInfo
    {
        public FunctionInfo(string name)
        {
            this.Name = name;
            this.BasicBlocks = new List<BasicBlockInfo>();
            this.Location = new Location();
        }

        public string Name { get; private set; }
        public List<BasicBlockInfo> BasicBlocks { get; private set; }
        public Location Location { get; internal set; }
    }
}
