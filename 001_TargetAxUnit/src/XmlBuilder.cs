/*
 * Fluent wrapper over an XmlWriter. Each call writes immediately and returns the same instance, so
 * Start and End calls must nest correctly no matter which variable they are called on.
 */
using System.Xml;

namespace Target.AxUnit
{
    internal class XmlBuilder
    {
        private XmlWriter Writer { get; }

        public XmlBuilder(XmlWriter writer) => Writer = writer;

        public XmlBuilder Start(string name)
        {
            Writer.WriteStartElement(name);
            return this;
        }

        public XmlBuilder AddAttr(string name, string value)
        {
            // This is valid only right after Start, before any child element or content is
            // written.
            Writer.WriteAttributeString(name, value);
            return this;
        }

        public XmlBuilder End()
        {
            Writer.WriteEndElement();
            return this;
        }
    }
}
