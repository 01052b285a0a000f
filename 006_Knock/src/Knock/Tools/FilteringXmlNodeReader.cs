using System.Xml;

namespace Knock.Tools
{
    public class FilteringXmlNodeReader : XmlNodeReader
    {
        private readonly string _filterNamespace;
        private readonly string _filterNode;

        public FilteringXmlNodeReader(string filterNamespace, string filterNode, XmlNode source)
            : base(source)
        {
            _filterNamespace = filterNamespace;
            _filterNode = filterNode;
        }

        /// <summary>
        /// A matching element is skipped with its whole subtree, and so is each matching element
        /// right after it; the reader sits on the node after them, or returns false at the end.
        /// </summary>
        public override bool Read()
        {
            bool read = base.Read();

            while (read && (LocalName == _filterNode) && (NamespaceURI == _filterNamespace))
            {
                Skip();
                read = !EOF;
            }
            return read;
        }
    }
}
