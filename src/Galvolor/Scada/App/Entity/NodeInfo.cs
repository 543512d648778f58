/*
 * Carries one node's reading for display: the equipment and node names, the value as text and the
 * connection state.
 */
namespace Galvolor.Scada.App.Entity
{
    public class NodeInfo
    {
        public string equipName { get; set; }
        public string nodeName {  get; set; }
        public string value { get; set; }
        public bool connected {  get; set; }
    }
}
