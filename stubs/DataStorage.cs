// Stand-in for the host server's data model; the host server itself is not here.
using System.Collections.Generic;
using torneTec.HostCoreServer.CoreXMLSerializerClass;

namespace torneTec.HostCoreServer.HWSystem.DataStorage
{
    public interface IValue
    {
        object Value { get; }
    }

    /// <summary>A data-model node of named values.</summary>
    public interface INode
    {
        bool TryGetValue(string name, out IValue value);

        void AddOrUpdateValue(string name, object value);
    }

    /// <summary>The view of a data-model node that is kept consistent with its stored form.</summary>
    public interface IConsistentNode
    {
        int Count { get; }

        bool TryGetNode(string name, out IConsistentNode node);
    }

    public interface IDataModelNode
    {
        IConsistentNode ConsistentNode { get; }
    }

    public interface INodeCreator
    {
        INode CreateNode(string name);
    }

    /// <summary>
    /// A named set of values. Its ConsistentNode writes the name as the attribute "Name" and each
    /// value as an element of the node it is given, and reads them back (as text).
    /// </summary>
    public class Node : INode, IDataModelNode
    {
        private readonly Dictionary<string, IValue> values = new Dictionary<string, IValue>();

        public Node(string name)
        {
            ConsistentNode = new Consistent(this, name);
        }

        public IConsistentNode ConsistentNode { get; }

        public bool TryGetValue(string name, out IValue value)
        {
            return values.TryGetValue(name, out value);
        }

        public void AddOrUpdateValue(string name, object value)
        {
            values[name] = new StoredValue(value);
        }

        private class StoredValue : IValue
        {
            public StoredValue(object value)
            {
                Value = value;
            }

            public object Value { get; }
        }

        private class Consistent : IConsistentNode, ICoreSerialize
        {
            private readonly Node owner;
            private readonly string name;

            public Consistent(Node owner, string name)
            {
                this.owner = owner;
                this.name = name;
            }

            public int Count => owner.values.Count;

            /// <summary>The nodes of this stand-in hold values only, so there is no child node to find.</summary>
            public bool TryGetNode(string name, out IConsistentNode node)
            {
                node = null;
                return false;
            }

            public void Write(ICoreSerializeNode node)
            {
                node.Attributes.Create("Name").Value = name;
                foreach (var pair in owner.values)
                {
                    node.Elements.Create(pair.Key).Value = pair.Value.Value;
                }
            }

            public void Read(ICoreSerializeNode node)
            {
                for (var i = 0; i < node.Elements.Count; i++)
                {
                    owner.AddOrUpdateValue(node.Elements.Item(i).Name, node.Elements.Item(i).Value);
                }
            }
        }
    }
}
