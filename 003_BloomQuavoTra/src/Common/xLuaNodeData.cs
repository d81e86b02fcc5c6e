namespace Bloom.QuavoTra.Common
{
    public partial class xLuaDBase
    {
        /// <summary>
        /// Marks the node data kinds whose Commit and Stash mirror the node into its Lua table.
        /// </summary>
        interface IxLuaNodeData
        {
        }
    }
}
