/*
 * Exercises the XML conversions. MARC goes to MARCXML with and without a namespace prefix, and
 * MARCXML goes back to MARC through the mnemonic stylesheet beside the test binary. Arbitrary XSLT
 * runs under each engine, and foreign XML is mapped into MARC. Input records come from EngineTests
 * helpers, and MakeXml chains them into a UTF-8 MARC file and its MARCXML for later tests to
 * compare against.
 */
using System;
using System.IO;
using System.Text;
using MARCEngine5;
using Xunit;

public class XmlTests
{
	/// <summary>
	/// Opening tag declaring the xsl and marc prefixes; each stylesheet below appends its template
	/// and closing tag.
	/// </summary>
	const string XSL = "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\" xmlns:marc=\"http://www.loc.gov/MARC21/slim\">";
	/// <summary>
	/// Emits subfield a of every 245 as a &lt;t&gt; element, in record order.
	/// </summary>
	const string TITLES = XSL + "<xsl:template match=\"/\"><titles><xsl:for-each select=\"//marc:datafield[@tag='245']\"><t><xsl:value-of select=\"marc:subfield[@code='a']\"/></t></xsl:for-each></titles></xsl:template></xsl:stylesheet>";
	/// <summary>
	/// Turns each book element into a record with 001 from its id and 245 $a from its text.
	/// </summary>
	const string BOOKS = XSL + "<xsl:template match=\"/\"><marc:collection><xsl:for-each select=\"//book\"><marc:record><marc:leader>00000nam a2200000 a 4500</marc:leader><marc:controlfield tag=\"001\"><xsl:value-of select=\"@id\"/></marc:controlfield><marc:datafield tag=\"245\" ind1=\"0\" ind2=\" \"><marc:subfield code=\"a\"><xsl:value-of select=\".\"/></marc:subfield></marc:datafield></marc:record></xsl:for-each></marc:collection></xsl:template></xsl:stylesheet>";
	/// <summary>
	/// The XPath "1 +" is incomplete, so the transform must fail and report an error.
	/// </summary>
	const string BROKEN = XSL + "<xsl:template match=\"/\"><xsl:value-of select=\"1 +\"/></xsl:template></xsl:stylesheet>";
	/// <summary>
	/// Resolved from the binary's folder, so the stylesheet must be copied beside the test
	/// assembly.
	/// </summary>
	static readonly string MNEMONIC_XSL = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MARCXML2Mnemonic.xsl");
	MARC21 m = new MARC21();

	string MakeXml(out string sUtf8)
	{
		sUtf8 = Path.GetTempFileName();
		// The UTF-8 copy is kept through the out parameter so callers can compare bytes after
		// round trips.
		m.MMakerEx(EngineTests.TempFile(EngineTests.MARC8 + EngineTests.UTF8), sUtf8, 2);
		string sXml = Path.GetTempFileName();
		// The expected 2 agrees with the two titles the TITLES transform later finds.
		Assert.Equal(2, m.XMLFile(sUtf8, sXml));
		return sXml;
	}

	[Fact]
	public void MarcToMarcxmlWithAndWithoutNamespace()
	{
		string sMarc = EngineTests.MakeMarc(EngineTests.MARC8), sXml = Path.GetTempFileName();
		Assert.Equal(1, m.MARC2MARC21XML(sMarc, sXml, true));
		Assert.Contains("<marc:collection xmlns:marc=\"http://www.loc.gov/MARC21/slim\">", File.ReadAllText(sXml));
		Assert.Equal(1, m.MARC2MARC21XML(sMarc, sXml, false));
		string s = File.ReadAllText(sXml);
		Assert.Contains("<collection xmlns=\"http://www.loc.gov/MARC21/slim\">", s);
		// Base address 00049 is 24 + 2 directory entries × 12 + 1.
		Assert.Contains("<leader>00073nam a2200049 a 4500</leader>", s);
		Assert.Contains("<datafield tag=\"245\" ind1=\"1\" ind2=\"0\">", s);
		Assert.Contains("<subfield code=\"c\">\u00A9 \u0141.</subfield>", s);
		// The MARC-8 combining acute comes out decomposed, as "e" plus U+0301, not as a
		// precomposed "é".
		Assert.Contains("<marc:subfield code=\"a\">Cafe\u0301 /</marc:subfield>", m.MARC2MARC21XML_Stream(m.Mnemonic2Stream(EngineTests.MARC8), true));
	}

	[Fact]
	public void MarcxmlBackToMarcInEachSet()
	{
		string sUtf8, sXml = MakeXml(out sUtf8), sOut = Path.GetTempFileName(), sMarc8 = Path.GetTempFileName();
		Assert.Equal(2, m.MARCXMLtoMARC(sXml, sOut, MNEMONIC_XSL));
		// Converting back must reproduce the original UTF-8 MARC byte for byte.
		Assert.Equal(File.ReadAllBytes(sUtf8), File.ReadAllBytes(sOut));
		Assert.Equal(2, m.ReadMARC21XML(sXml, sOut, MNEMONIC_XSL, 2));
		Assert.Equal(File.ReadAllBytes(sUtf8), File.ReadAllBytes(sOut));
		// With 3 the output is expected to match the MARC-8 file that MMakerEx builds with 1.
		Assert.Equal(2, m.ReadMARC21XML(sXml, sOut, MNEMONIC_XSL, 3));
		m.MMakerEx(EngineTests.TempFile(EngineTests.MARC8 + EngineTests.UTF8), sMarc8, 1);
		Assert.Equal(File.ReadAllBytes(sMarc8), File.ReadAllBytes(sOut));
	}

	[Fact]
	public void MarcxmlStreamToMarc()
	{
		// The XML is read as 1252 text before being handed over as a string.
		string sUtf8, sXml = File.ReadAllText(MakeXml(out sUtf8), Encoding.GetEncoding(1252)), sMarc8 = Path.GetTempFileName();
		string sRecords = Encoding.UTF8.GetString(File.ReadAllBytes(sUtf8));
		Assert.Equal(sRecords, m.ReadMARC21XMLStream(sXml, MNEMONIC_XSL, false, 0));
		Assert.Equal(sRecords, m.ReadMARC21XMLStream(sXml, MNEMONIC_XSL, false, 2));
		// A file URI is accepted for the stylesheet when the flag is true.
		Assert.Equal(sRecords, m.ReadMARC21XMLStream(sXml, new Uri(MNEMONIC_XSL).AbsoluteUri, true, 0));
		m.MMakerEx(EngineTests.TempFile(EngineTests.MARC8 + EngineTests.UTF8), sMarc8, 1);
		// With 1 the result equals the MARC-8 bytes read as 1252.
		Assert.Equal(Encoding.GetEncoding(1252).GetString(File.ReadAllBytes(sMarc8)), m.ReadMARC21XMLStream(sXml, MNEMONIC_XSL, false, 1));
		Assert.Equal(0, m.GetError);
	}

	[Theory]
	[InlineData(MARC21.MSXML)]
	[InlineData(MARC21.SAXON)]
	public void XmlToXmlWithEachEngine(int iEngine)
	{
		string sUtf8, sXml = MakeXml(out sUtf8), sOut = Path.GetTempFileName();
		// The engine must be set before the transform for it to apply.
		m.Set_XSLT_Engine = iEngine;
		Assert.Equal(1, m.XMLtoXML(sXml, sOut, EngineTests.TempFile(TITLES)));
		Assert.Contains("<t>Cafe\u0301 /</t><t>Łódź café.</t>", File.ReadAllText(sOut));
		Assert.Equal("", m.XSLTError);
		// A failed transform returns 0, sets GetError to -1 and leaves a message in XSLTError.
		Assert.Equal(0, m.XML2XML(sXml, sOut, EngineTests.TempFile(BROKEN)));
		Assert.Equal(-1, m.GetError);
		Assert.NotEqual("", m.XSLTError);
	}

	[Fact]
	public void OtherXmlToMarc()
	{
		string sBooks = EngineTests.TempFile("<books><book id=\"b1\">Café {1} $2</book></books>"), sOut = Path.GetTempFileName();
		Assert.Equal(1, m.XMLtoMARC(sBooks, sOut, EngineTests.TempFile(BOOKS), MNEMONIC_XSL));
		// Lengths count bytes: 245 is "0 " (2) + delimiter and "a" (2) + "Café {1} $2" (12 bytes
		// in UTF-8) + terminator (1) = 17. That gives 49 + 3 + 17 + 1 = 70. Braces and "$" pass
		// through literally.
		Assert.Equal("00070nam a2200049 a 4500001000300000245001700003\u001Eb1\u001E0 \u001FaCafé {1} $2\u001E\u001D", File.ReadAllText(sOut));
	}

	[Fact]
	public void MarcThroughMarcxmlToOtherXml()
	{
		string sOut = Path.GetTempFileName();
		// The return value 2 matches the two input records.
		Assert.Equal(2, m.MARC2XML(EngineTests.MakeMarc(EngineTests.MARC8 + EngineTests.UTF8), sOut, EngineTests.TempFile(TITLES)));
		Assert.Contains("<t>Cafe\u0301 /</t><t>Łódź café.</t>", File.ReadAllText(sOut));
		Assert.Contains("<t>Cafe\u0301 /</t>", m.MARC2XML_Stream(m.Mnemonic2Stream(EngineTests.MARC8), EngineTests.TempFile(TITLES)));
	}
}
