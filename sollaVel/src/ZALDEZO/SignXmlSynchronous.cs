/*
 * Static helpers that find every element with a given tag name anywhere in a document and change
 * it in place: a regex rewrite of its text, an Id attribute, or an xmlns attribute.
 */
using System.Text.RegularExpressions;
using System.Xml;

namespace sollaVel.ZALDEZO
{
    /// <summary>
    /// Touches up every element with a given tag name in a signed document.
    /// </summary>
    public class SignXmlSynchronous
    {
        public static void replace(XmlDocument document, string tagName, string pattern, string replacement)
        {
            foreach (XmlNode node in document.GetElementsByTagName(tagName))
            {
                // Setting InnerText replaces all of a node's children with one text node, so any
                // child elements of a matched node are lost.
                node.InnerText = Regex.Replace(node.InnerText, pattern, replacement);
            }
        }

        public static void addId(XmlDocument document, string tagName, string id)
        {
            foreach (XmlElement element in document.GetElementsByTagName(tagName))
            {
                element.SetAttribute("Id", id);
            }
        }

        public static void addXmlns(XmlDocument document, string tagName, string ns)
        {
            foreach (XmlElement element in document.GetElementsByTagName(tagName))
            {
                element.SetAttribute("xmlns", ns);
            }
        }
    }
}
