// Stands in for the Windows Runtime XML DOM (Windows.Data.Xml.Dom) that toast contents are edited
// with: the members the setup tool's toast notification calls, over System.Xml.
namespace Windows.Data.Xml.Dom
{
    public interface IXmlNode
    {
        object NodeValue { get; set; }
        XmlNamedNodeMap Attributes { get; }
        IXmlNode AppendChild(IXmlNode newChild);
    }

    /// <summary>
    /// Unlike the Windows Runtime XmlDocument, this stub has no public LoadXml or GetXml. Its
    /// content can only be loaded or read through the internal System.Xml document, as
    /// GetTemplateContent and Show do.
    /// </summary>
    public class XmlDocument
    {
        internal readonly System.Xml.XmlDocument Document = new System.Xml.XmlDocument();

        public XmlNodeList GetElementsByTagName(string tagName)
        {
            return new XmlNodeList(Document.GetElementsByTagName(tagName));
        }

        public IXmlNode CreateTextNode(string data)
        {
            return new XmlNode(Document.CreateTextNode(data));
        }
    }

    public class XmlNodeList
    {
        private readonly System.Xml.XmlNodeList nodes;

        internal XmlNodeList(System.Xml.XmlNodeList nodes)
        {
            this.nodes = nodes;
        }

        public uint Length => (uint)nodes.Count;

        public int Count => nodes.Count;

        public IXmlNode this[int index] => new XmlNode(nodes[index]);
    }

    public class XmlNamedNodeMap
    {
        private readonly System.Xml.XmlAttributeCollection attributes;

        internal XmlNamedNodeMap(System.Xml.XmlAttributeCollection attributes)
        {
            this.attributes = attributes;
        }

        public IXmlNode GetNamedItem(string name)
        {
            var attribute = attributes?[name];
            return attribute == null ? null : new XmlNode(attribute);
        }
    }

    internal class XmlNode : IXmlNode
    {
        private readonly System.Xml.XmlNode node;

        internal XmlNode(System.Xml.XmlNode node)
        {
            this.node = node;
        }

        public object NodeValue
        {
            get => node.Value;
            set => node.Value = value?.ToString();
        }

        public XmlNamedNodeMap Attributes => new XmlNamedNodeMap(node.Attributes);

        public IXmlNode AppendChild(IXmlNode newChild)
        {
            node.AppendChild(((XmlNode)newChild).node);
            return newChild;
        }
    }
}
