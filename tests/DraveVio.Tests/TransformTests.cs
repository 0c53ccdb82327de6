/*
 * Checks both ways Transform applies an XSLT stylesheet: from an XML file to an output file, and
 * from a stylesheet file to a string made from in-memory XML with stylesheet parameters. It also
 * checks how null arguments and a missing stylesheet file are rejected.
 */
using System;
using System.IO;
using System.Xml.Xsl;
using ForeignMigratorCore;
using Xunit;

namespace DraveVio.Tests
{
    public class TransformTests
    {
        /// <summary>
        /// Turns each account into a client element holding its name, and copies the panel
        /// parameter into the dump element's attribute. Under XSLT 1.0, a parameter declared
        /// without a value and not passed in is the empty string.
        /// </summary>
        private const string Xsl = "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'><xsl:param name='panel'/>"
            + "<xsl:template match='accountslist'><dump panel='{$panel}'><xsl:for-each select='account'><client><xsl:value-of select='@name'/></client></xsl:for-each></dump></xsl:template></xsl:stylesheet>";
        private const string Xml = "<accountslist><account name='alice'/><account name='bob'/></accountslist>";

        /// <summary>
        /// Each call creates a new temp file holding content and returns its path. The tests never
        /// delete these files.
        /// </summary>
        private static string TempFile(string content)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void XslTransformWritesTheTransformedFile()
        {
            string output = Path.GetTempFileName();
            // No arguments are passed here, so panel is empty; the test only checks the client
            // elements, using Contains.
            Transform.XSLTransform(TempFile(Xml), output, TempFile(Xsl));
            string result = File.ReadAllText(output);
            Assert.Contains("<client>alice</client>", result);
            Assert.Contains("<client>bob</client>", result);
        }

        [Fact]
        public void DoTransformInMemoryPassesTheArguments()
        {
            XsltArgumentList args = new XsltArgumentList();
            // The empty namespace URI matches the xsl:param, which is declared in no namespace; a
            // parameter under any other namespace would not be bound.
            args.AddParam("panel", "", "ZalnotorX");
            Assert.EndsWith("<dump panel=\"ZalnotorX\"><client>alice</client><client>bob</client></dump>",
                Transform.DoTransformInMemory(TempFile(Xsl), Xml, args));
        }

        [Fact]
        public void NullArgumentsAndMissingXslFileAreRefused()
        {
            // A null output path, or null XML text, must throw ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => Transform.XSLTransform(TempFile(Xml), null, TempFile(Xsl)));
            Assert.Throws<ArgumentNullException>(() => Transform.DoTransformInMemory(TempFile(Xsl), null, null));
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xsl");
            // Path.GetTempFileName creates the output file, so the failure can only come from the
            // missing stylesheet, and it must surface as a MigratorException in both methods.
            Assert.Throws<MigratorException>(() => Transform.XSLTransform(TempFile(Xml), Path.GetTempFileName(), missing));
            Assert.Throws<MigratorException>(() => Transform.DoTransformInMemory(missing, Xml, null));
        }
    }
}
