/*
 * Describes a node value as text, together with its data type and array flag.
 */
using System;

namespace Galvolor.Scada.App.Entity
{
    public class NodeValue
    {
        public bool isArrary { get; set; }
        public Base.DataType dataType { get; set; }
        public String value { get; set; }

    }
}
