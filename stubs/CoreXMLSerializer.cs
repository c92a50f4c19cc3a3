// Stand-in for the host server's core XML serializer types; the host server itself is not here.
//
// The XML form: every node is an XML element named after it, with its attributes as XML
// attributes and its Version, when not 0, as the attribute "Version"; its value elements come
// first, then its child nodes, each in order. A value element is an XML element whose text is its
// value (numbers as invariant text). Reading tells the two apart so:
// - a tag with child tags is a node;
// - a tag with xsi:nil="true" is an element whose value is null;
// - a tag with xml:space="preserve" and no child tags is an element whose value is its exact text
//   (written so for "" and for text of white space only);
// - a tag with other text than white space is an element;
// - any other tag, such as <Properties Name="x"/>, is an empty node.
// Names that XML does not allow are written encoded (XmlConvert.EncodeLocalName).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace torneTec.HostCoreServer.CoreXMLSerializerClass
{
    public enum CoreSerializeModes
    {
        Read,
        Write
    }

    public interface ICoreSerializeAttribute
    {
        string Name { get; }

        string Value { get; set; }
    }

    public interface ICoreSerializeAttributes : IEnumerable<ICoreSerializeAttribute>
    {
        ICoreSerializeAttribute Create(string name);

        ICoreSerializeAttribute Item(string name);

        int IsAvailable(string name);
    }

    public interface ICoreSerializeElement
    {
        string Name { get; }

        object Value { get; set; }

        ICoreSerializeAttributes Attributes { get; }
    }

    public interface ICoreSerializeElements
    {
        int Count { get; }

        ICoreSerializeElement Item(int index);

        ICoreSerializeElement Item(string name);

        ICoreSerializeElement Create(string name);

        int IsAvailable(string name);
    }

    public interface ICoreSerializeNodes
    {
        int Count { get; }

        ICoreSerializeNode Item(int index);

        ICoreSerializeNode Create(string name);
    }

    public interface ICoreSerializeNode
    {
        string Name { get; }

        int Version { get; set; }

        ICoreSerializeNodes Nodes { get; }

        ICoreSerializeElements Elements { get; }

        ICoreSerializeAttributes Attributes { get; }
    }

    /// <summary>An object that writes itself to a node and reads itself back from one.</summary>
    public interface ICoreSerialize
    {
        void Write(ICoreSerializeNode node);

        void Read(ICoreSerializeNode node);
    }

    public interface ICoreSerializer
    {
        ICoreSerializeNode RootNode { get; }

        void Open(CoreSerializeModes mode, string path);

        void Close();
    }

    internal class CoreSerializeAttribute : ICoreSerializeAttribute
    {
        public CoreSerializeAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public string Value { get; set; }
    }

    internal class CoreSerializeAttributes : ICoreSerializeAttributes
    {
        private readonly List<ICoreSerializeAttribute> items = new List<ICoreSerializeAttribute>();

        public ICoreSerializeAttribute Create(string name)
        {
            var attribute = items.FirstOrDefault(a => a.Name == name);
            if (attribute == null)
            {
                attribute = new CoreSerializeAttribute(name);
                items.Add(attribute);
            }
            return attribute;
        }

        public ICoreSerializeAttribute Item(string name)
        {
            return items.FirstOrDefault(a => a.Name == name) ?? throw new KeyNotFoundException("No attribute " + name);
        }

        public int IsAvailable(string name)
        {
            return items.Any(a => a.Name == name) ? 1 : 0;
        }

        public IEnumerator<ICoreSerializeAttribute> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    internal class CoreSerializeElement : ICoreSerializeElement
    {
        public CoreSerializeElement(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public object Value { get; set; }

        public ICoreSerializeAttributes Attributes { get; } = new CoreSerializeAttributes();
    }

    internal class CoreSerializeElements : ICoreSerializeElements
    {
        private readonly List<ICoreSerializeElement> items = new List<ICoreSerializeElement>();

        public int Count => items.Count;

        public ICoreSerializeElement Item(int index)
        {
            return items[index];
        }

        public ICoreSerializeElement Item(string name)
        {
            return items.FirstOrDefault(e => e.Name == name) ?? throw new KeyNotFoundException("No element " + name);
        }

        public ICoreSerializeElement Create(string name)
        {
            var element = new CoreSerializeElement(name);
            items.Add(element);
            return element;
        }

        public int IsAvailable(string name)
        {
            return items.Any(e => e.Name == name) ? 1 : 0;
        }
    }

    internal class CoreSerializeNodes : ICoreSerializeNodes
    {
        private readonly List<ICoreSerializeNode> items = new List<ICoreSerializeNode>();

        public int Count => items.Count;

        public ICoreSerializeNode Item(int index)
        {
            return items[index];
        }

        public ICoreSerializeNode Create(string name)
        {
            var node = new CoreSerializeNodeClass(name);
            items.Add(node);
            return node;
        }
    }

    public class CoreSerializeNodeClass : ICoreSerializeNode
    {
        public CoreSerializeNodeClass(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public int Version { get; set; }

        public ICoreSerializeNodes Nodes { get; } = new CoreSerializeNodes();

        public ICoreSerializeElements Elements { get; } = new CoreSerializeElements();

        public ICoreSerializeAttributes Attributes { get; } = new CoreSerializeAttributes();
    }

    /// <summary>Writes a node tree as XML and reads it back, in the form described at the top of this file.</summary>
    public class XmlSerializer
    {
        private const string VersionAttribute = "Version";
        private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

        public ICoreSerializeNode Read(TextReader reader)
        {
            var root = XDocument.Load(reader, LoadOptions.PreserveWhitespace).Root;
            var node = new CoreSerializeNodeClass(XmlConvert.DecodeName(root.Name.LocalName));
            ReadNode(root, node);
            return node;
        }

        public void Write(TextWriter writer, ICoreSerializeNode node)
        {
            using (var xw = XmlWriter.Create(writer, new XmlWriterSettings { Indent = true }))
            {
                xw.WriteStartElement(XmlConvert.EncodeLocalName(node.Name));
                xw.WriteAttributeString("xmlns", "xsi", null, Xsi.NamespaceName);
                WriteNodeContent(xw, node);
                xw.WriteEndElement();
            }
        }

        private static void ReadNode(XElement xml, ICoreSerializeNode node)
        {
            foreach (var attribute in xml.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                if (attribute.Name == VersionAttribute)
                {
                    node.Version = int.Parse(attribute.Value, CultureInfo.InvariantCulture);
                }
                else
                {
                    node.Attributes.Create(XmlConvert.DecodeName(attribute.Name.LocalName)).Value = attribute.Value;
                }
            }
            foreach (var child in xml.Elements())
            {
                var name = XmlConvert.DecodeName(child.Name.LocalName);
                var isNull = (bool?)child.Attribute(Xsi + "nil") == true;
                var preserved = (string)child.Attribute(XNamespace.Xml + "space") == "preserve";
                if (child.HasElements || (!isNull && !preserved && string.IsNullOrWhiteSpace(child.Value)))
                {
                    ReadNode(child, node.Nodes.Create(name));
                    continue;
                }
                var element = node.Elements.Create(name);
                element.Value = isNull ? null : child.Value;
                foreach (var attribute in child.Attributes().Where(a => !a.IsNamespaceDeclaration && a.Name.Namespace == XNamespace.None))
                {
                    element.Attributes.Create(XmlConvert.DecodeName(attribute.Name.LocalName)).Value = attribute.Value;
                }
            }
        }

        private static void WriteAttributes(XmlWriter xw, ICoreSerializeAttributes attributes)
        {
            foreach (var attribute in attributes)
            {
                xw.WriteAttributeString(XmlConvert.EncodeLocalName(attribute.Name), attribute.Value ?? "");
            }
        }

        private static void WriteNodeContent(XmlWriter xw, ICoreSerializeNode node)
        {
            if (node.Version != 0)
            {
                xw.WriteAttributeString(VersionAttribute, node.Version.ToString(CultureInfo.InvariantCulture));
            }
            WriteAttributes(xw, node.Attributes);
            for (var i = 0; i < node.Elements.Count; i++)
            {
                var element = node.Elements.Item(i);
                xw.WriteStartElement(XmlConvert.EncodeLocalName(element.Name));
                WriteAttributes(xw, element.Attributes);
                var text = Convert.ToString(element.Value, CultureInfo.InvariantCulture);
                if (element.Value == null)
                {
                    xw.WriteAttributeString("nil", Xsi.NamespaceName, "true");
                    xw.WriteEndElement();
                    continue;
                }
                if (string.IsNullOrWhiteSpace(text))
                {
                    xw.WriteAttributeString("xml", "space", null, "preserve");
                }
                xw.WriteString(text);
                xw.WriteFullEndElement();
            }
            for (var i = 0; i < node.Nodes.Count; i++)
            {
                var child = node.Nodes.Item(i);
                xw.WriteStartElement(XmlConvert.EncodeLocalName(child.Name));
                WriteNodeContent(xw, child);
                xw.WriteEndElement();
            }
        }
    }

    /// <summary>
    /// Opens an XML file to write, with an empty root node "Document" that Close writes, or to read,
    /// with the file's root node. Both use the form of <see cref="XmlSerializer"/>.
    /// </summary>
    public class CoreSerializerClass : ICoreSerializer
    {
        private CoreSerializeModes mode;
        private string path;

        public ICoreSerializeNode RootNode { get; private set; }

        public void Open(CoreSerializeModes mode, string path)
        {
            this.mode = mode;
            this.path = path;
            if (mode == CoreSerializeModes.Write)
            {
                RootNode = new CoreSerializeNodeClass("Document");
                return;
            }
            using (var reader = new StreamReader(path))
            {
                RootNode = new XmlSerializer().Read(reader);
            }
        }

        public void Close()
        {
            if (mode == CoreSerializeModes.Write)
            {
                using (var writer = new StreamWriter(path))
                {
                    new XmlSerializer().Write(writer, RootNode);
                }
            }
        }
    }
}
