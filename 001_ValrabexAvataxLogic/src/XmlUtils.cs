/*
 * Small XPath helpers that find elements by local-name() at any depth below a node, so namespace
 * prefixes do not matter. Callers use them to read, set, trim, add or remove element text in
 * request or response documents. Each lookup matches the first element in document order unless
 * the method works on all matches.
 */
using System;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Contexts;
using System.Xml;

namespace Valrabex.AvataxLogic
{
    public static class XmlUtils
    {
        /// <summary>
        /// Reuses the first matching element anywhere below fatherNode, not only a direct child.
        /// Only when none exists does it append a new element in fatherNode's namespace.
        /// </summary>
        public static XmlNode AppendChildNode(XmlDocument xml, XmlNode fatherNode, string nodeName, string value)
        {
            XmlNode childNode = fatherNode.SelectSingleNode(".//*[local-name()='" + nodeName + "']");
            if (childNode != null)
                childNode.InnerText = value;
            else
            {
                childNode = xml.CreateElement(nodeName, fatherNode.NamespaceURI);
                childNode.InnerText = value;
                fatherNode.AppendChild(childNode);
            }

            return childNode;
        }

        /// <summary>
        /// The element must exist; with no match, node is null and setting InnerText throws.
        /// </summary>
        public static void SetNodeValue(XmlDocument xml, string nodeLocalName, string value)
        {
            XmlNode node = xml.SelectSingleNode(".//*[local-name()='" + nodeLocalName + "']");
            node.InnerText = value;
        }

        public static void SetNodeValue(XmlNode node, string nodeLocalName, string value)
        {
            XmlNode subNode = node.SelectSingleNode(".//*[local-name()='" + nodeLocalName + "']");
            subNode.InnerText = value;
        }

        /// <summary>
        /// Unlike the XmlNode overload below, a missing element throws here instead of returning
        /// "".
        /// </summary>
        public static string GetNodeValue(XmlDocument xml, string nodeLocalName)
        {
            XmlNode node = xml.SelectSingleNode(".//*[local-name()='" + nodeLocalName + "']");
            return node.InnerText;
        }

        public static void NodeTrim(XmlDocument xml, string nodeLocalName)
        {
            XmlNodeList nodes = xml.SelectNodes(".//*[local-name()='" + nodeLocalName + "']");
            foreach (XmlNode node in nodes)
            {
                node.InnerText = node.InnerText.Trim();
            }
        }

        /// <summary>
        /// Goes backward, so a nested match, which comes later in document order, is detached
        /// before its matching ancestor.
        /// </summary>
        public static void RemoveNode(XmlDocument xml, string nodeLocalName)
        {
            XmlNodeList nodes = xml.SelectNodes(".//*[local-name()='" + nodeLocalName + "']");
            for (int i = nodes.Count - 1; i >= 0; i--)
            {
                XmlNode node = nodes[i];
                node.ParentNode.RemoveChild(node);
            }
        }

        public static string GetNodeValue(XmlNode xmlNode, string nodeLocalName)
        {
            XmlNode node = xmlNode.SelectSingleNode(".//*[local-name()='" + nodeLocalName + "']");
            if (node == null)
                return "";
            return node.InnerText;
        }

        /// <summary>
        /// Sets the text of every matching descendant, and does nothing when there is no match.
        /// </summary>
        public static void SetMultipleNodesValues(XmlNode xmlNode, string nodeLocalName, string value)
        {
            XmlNodeList nodes = xmlNode.SelectNodes(".//*[local-name()='" + nodeLocalName + "']");
            foreach (XmlNode node in nodes)
            {
                node.InnerText = value;
            }
        }

        /// <summary>
        /// Parses the string on each call, so malformed XML throws. A well-formed document without
        /// the element returns "".
        /// </summary>
        public static string GetXmlNodeValue(string xml, string nodeLocalName)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xml);
            XmlNode node = xmlDoc.SelectSingleNode(".//*[local-name()='" + nodeLocalName + "']");
            if (node == null)
                return "";
            return node.InnerText;
        }
    }
}
