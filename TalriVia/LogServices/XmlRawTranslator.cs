/*
 * Turns an XML string into HTML that displays the document as nested div and span elements. It
 * shows element names, attributes, text, comments and processing instructions, with opening and
 * closing tags drawn as escaped markup, all inside one div whose id is leData. The XSLT stylesheet
 * is compiled into a static XslTransform on the first call and reused by every later call. Each
 * call parses the input with DTDs allowed and no resolver, transforms it into a memory stream, and
 * decodes the bytes as UTF-8. Malformed or empty input makes the parser throw, and that exception
 * reaches the caller.
 */
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Windows.Forms;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using TalriVia.SharedUtility;

namespace TalriVia.LogServices
    {
    class XmlRawTranslator
        {
        /// <summary>
        /// Null until the first ToHtml call builds it. After that it is shared by all calls.
        /// </summary>
        private static XslTransform translator;
        public static string ToHtml(string xml)
            {
            if(translator == null)
                {
                // The element templates with predicates have a higher default priority than the
                // bare "*" template, so "*" renders only elements matching none of them. Such an
                // element is drawn as a self-closing tag. An element with only text children is
                // drawn on one line, with its text between the open and close tags. An element
                // with element children, comments or processing instructions gets an anchor
                // holding "-", its children indented in a nested div, and a separate closing-tag
                // line. Names starting with "xsl:" get an extra letter in their class attribute.
                string XSL_STYLESHEET = @"<?xml version=""1.0""?>
<xsl:stylesheet version=""1.0"" xmlns:xsl=""http://www.w3.org/1999/XSL/Transform"">
    <xsl:output method=""html"" indent=""no""/>

    <xsl:template match=""/"">
        <div id='leData'>
            <xsl:apply-templates/>
        </div>
    </xsl:template>

    <!-- Template for pis not handled elsewhere -->
    <xsl:template match=""processing-instruction()"">
        <div class=""e""><span class=""b"">&#160;</span><span class=""m"">&lt;?</span><span 
                class=""pi""><xsl:value-of select=""name()""/>&#160;<xsl:value-of 
                select="".""/></span><span class=""m"">?&gt;</span></div>
    </xsl:template>

    <!-- Template for attributes not handled elsewhere -->
    <xsl:template match=""@*"" xml:space=""preserve""><span><xsl:attribute name=""class""><xsl:if 
            test=""starts-with(name(),'xsl:')"">x</xsl:if>t</xsl:attribute><xsl:value-of 
            select=""name()"" /></span><span class=""m"">=""</span><b><xsl:value-of select="".""/></b><span 
	    class=""m"">""</span></xsl:template>

    <!-- Template for text nodes -->
    <xsl:template match=""text()"">
        <div class=""e""><span class=""b"">&#160;</span><span class=""tx""><xsl:value-of 
	select="".""/></span></div>
    </xsl:template>

    <!-- Template for comment nodes -->
    <xsl:template match=""comment()"">
        <div class=""k""><span><a class=""b"" style=""visibility:hidden"">-</a><span 
                class=""m"">&lt;!--</span></span><span class=""ci""><pre><xsl:value-of select="".""/></pre></span><span 
                class=""b"">&#160;</span><span class=""m"">--&gt;</span></div>
    </xsl:template>

    <!-- Template for elements not handled elsewhere (leaf nodes) -->
    <xsl:template match=""*"">
        <div class=""e"">
            <div style=""margin-left:1em;text-indent:-2em""><span class=""b"">&#160;</span><span class=""m"">&lt;</span><span><xsl:attribute 
		name=""class""><xsl:if test=""starts-with(name(),'xsl:')"">x</xsl:if>t</xsl:attribute><xsl:value-of 
                select=""name()""/></span><xsl:apply-templates select=""@*""/><span 
                class=""m"">/&gt;</span></div>
        </div>
    </xsl:template>

    <!-- Template for elements with comment, pi and/or cdata children -->
    <xsl:template match=""*[comment() | processing-instruction()]"">
        <div class=""e"">
            <div class=""c""><a href=""#"" class=""b"">-</a><span class=""m"">&lt;</span><span><xsl:attribute 
		name=""class""><xsl:if test=""starts-with(name(),'xsl:')"">x</xsl:if>t</xsl:attribute><xsl:value-of 
                    select=""name()""/></span><xsl:apply-templates select=""@*""/><span 
                    class=""m"">&gt;</span></div>
            <div>
                <xsl:apply-templates/>
                <div><span class=""b"">&#160;</span><span class=""m"">&lt;/</span><span><xsl:attribute name=""class""><xsl:if 
                        test=""starts-with(name(),'xsl:')"">x</xsl:if>t</xsl:attribute><xsl:value-of 
                        select=""name()""/></span><span class=""m"">&gt;</span></div>
            </div>
        </div>
    </xsl:template>

    <!-- Template for elements with only text children -->
    <xsl:template match=""*[text() and not(comment() | processing-instruction())]"">
        <div class=""e"">
            <div style=""margin-left:1em;text-indent:-2em""><span class=""b"">&#160;</span><span class=""m"">&lt;</span><span><xsl:attribute 
                    name=""class""><xsl:if test=""starts-with(name(),'xsl:')"">x</xsl:if>t</xsl:attribute><xsl:value-of 
                    select=""name()""/></span><xsl:apply-templates select=""@*""/><span 
                    class=""m"">&gt;</span><span class=""tx""><xsl:value-of 
                    select="".""/></span><span class=""m"">&lt;/</span><span><xsl:attribute 
                    name=""class""><xsl:if test=""starts-with(name(),'xsl:')"">x</xsl:if>t</xsl:attribute><xsl:value-of 
                    select=""name()""/></span><span class=""m"">&gt;</span></div>
        </div>
    </xsl:template>

    <!-- Template for elements with element children -->
    <xsl:template match=""*[*]"">
        <div class=""e"">
            <div class=""c"" style=""margin-left:1em;text-indent:-2em""><a href=""#"" class=""b"">-</a><span 
		class=""m"">&lt;</span><span><xsl:attribute name=""class""><xsl:if 
		test=""starts-with(name(),'xsl:')"">x</xsl:if>t</xsl:attribute><xsl:value-of 
                select=""name()""/></span><xsl:apply-templates select=""@*""/><span class=""m"">&gt;</span></div>
            <div>
                <xsl:apply-templates/>
                <div><span class=""b"">&#160;</span><span class=""m"">&lt;/</span><span><xsl:attribute name=""class""><xsl:if 
                   test=""starts-with(name(),'xsl:')"">x</xsl:if>t</xsl:attribute><xsl:value-of 
                   select=""name()""/></span><span class=""m"">&gt;</span></div>
            </div>
        </div>
    </xsl:template>

</xsl:stylesheet>
";
                // The stylesheet is encoded as UTF-8 bytes and read from memory. Its XML
                // declaration names no encoding, so the parser's UTF-8 default matches these
                // bytes.
                System.Text.UTF8Encoding utf8 = new System.Text.UTF8Encoding();
                XPathDocument stylesheet = new XPathDocument(new MemoryStream(
                    utf8.GetBytes(XSL_STYLESHEET)));

                translator = new XslTransform();
                translator.Load(stylesheet);
                }

            MemoryStream stm = new MemoryStream();
            XmlReaderSettings settings = new XmlReaderSettings();
            // Parse lets input with a DOCTYPE load instead of being rejected. The null resolver
            // keeps external DTDs and entities from being fetched.
            settings.DtdProcessing = DtdProcessing.Parse;
            settings.XmlResolver = null;
            XPathDocument xmlStream = new XPathDocument(XmlReader.Create(new MemoryStream(
                Encoding.UTF8.GetBytes(xml)), settings));
            // No parameters are passed. The output is written into stm, and its bytes are decoded
            // as UTF-8 for the returned string.
            translator.Transform(xmlStream, null, stm);
            stm.Flush();
            return Encoding.UTF8.GetString(stm.ToArray());
            }
        }
    }
