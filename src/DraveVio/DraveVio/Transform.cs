/*
 * Runs XSLT transforms either from file to file or from string to string in memory. Both methods
 * reject null arguments up front. Any failure while loading or transforming is wrapped in a
 * MigratorException whose message names the inputs. The file version parses the input with no
 * resolver and writes indented XML. The in-memory version returns the transform output as a UTF-8
 * decoded string.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.IO;
using ForeignMigratorCore.Logger;

namespace DraveVio
{
    /// <summary>
    /// Transform::XSLTransform
    /// transform xml using xsl to xml
    /// </summary>
    public class Transform
    {
		public Transform (){}
        public static void XSLTransform(string inputXMLFile, string outputXMLFile, string XSLFile)
        {
            if (inputXMLFile == null)
            {
                throw new ArgumentNullException("inputXMLFile");
            }
            if (outputXMLFile == null)
            {
                throw new ArgumentNullException("outputXMLFile");
            }
            if (XSLFile == null)
            {
                throw new ArgumentNullException("XSLFile");
            }
            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, Load does not resolve external references in the input, such
                // as an external DTD.
                doc.XmlResolver = null;
                doc.Load(inputXMLFile);

                XmlElement root = doc.DocumentElement;
                XPathNavigator nav = root.CreateNavigator();

                XslTransform xslt = new XslTransform();
                xslt.Load(XSLFile);

                // A null encoding here makes the writer use UTF-8 without writing an encoding
                // attribute.
                XmlTextWriter writer = new XmlTextWriter(outputXMLFile, null);
                writer.Formatting = Formatting.Indented;
                xslt.Transform(nav, null, writer, null);
                writer.Close();
            }
            catch (Exception ex)
            {
                throw new ForeignMigratorCore.MigratorException(
                    string.Format("Transform::XSLTransform error. inputXMLFile=({0}), outputXMLFile=({1}),XSLFile=({2})",
                    inputXMLFile, outputXMLFile, XSLFile), ex);
            }
        }

        public static string DoTransformInMemory(string xslDoc, string xmlSrc, XsltArgumentList argList)
        {
            if (xslDoc == null)
            {
                throw new ArgumentNullException("xslDoc");
            }
            if (xmlSrc == null)
            {
                throw new ArgumentNullException("xmlSrc");
            }
            try
            {
                XPathDocument doc = new XPathDocument(new StringReader(xmlSrc));
                XslTransform xslt = new XslTransform();
                // Load treats xslDoc as a path or URL to the stylesheet, not as stylesheet text;
                // only xmlSrc is the XML content itself.
                xslt.Load(xslDoc);
                MemoryStream outStream = new MemoryStream();
                // UTF8Encoding(false) writes no byte order mark, so the decoded result does not
                // start with a BOM character.
                StreamWriter txtWriter = new StreamWriter(outStream, new System.Text.UTF8Encoding(false));
                xslt.Transform(doc, argList, txtWriter, null);
                // The flush must come before ToArray; otherwise text still buffered in the writer
                // would be missing from the result.
                txtWriter.Flush();
                string result = System.Text.Encoding.UTF8.GetString(outStream.ToArray());
                txtWriter.Close();
                return result;
            }
            catch (Exception ex)
            {
                // The message embeds the whole xmlSrc string, so large inputs produce large
                // exception messages.
                throw new ForeignMigratorCore.MigratorException(
                    string.Format("Transform::DoTransformInMemory error. xslDoc=({0}), xmlSrc=({1})",
                    xslDoc, xmlSrc), ex);
            }
        }
    }
}
