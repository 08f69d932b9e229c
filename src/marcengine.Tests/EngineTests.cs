/*
 * xUnit tests of MARC21 that build binary records from mnemonic constants with MMaker and check
 * the conversions byte by byte. Files are read back through Latin-1 so that each char is one byte,
 * and expected mnemonic text goes through Lines because the output uses platform newlines. MARC8
 * is a MARC-8 record with a blank leader position 9 and {name} escapes; UTF8 is a UTF-8 record
 * marked 'a' there.
 */
using System;
using System.IO;
using System.Text;
using MARCEngine5;
using Xunit;

public class EngineTests
{
	public const string MARC8 = "=LDR  00073nam\\\\2200049\\a\\4500\n=001  ocm1\n=245  10$aCaf{acute}e /$c{copy} {Lstrok}.\n\n";
	public const string UTF8 = "=LDR  00074nam\\a2200049\\a\\4500\n=001  ocm2\n=245  10$aŁódź café.\n\n";
	public static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
	MARC21 m = new MARC21();

	public static string Lines(string s)
	{
		return s.Replace("\n", Environment.NewLine);
	}

	public static string TempFile(string sText)
	{
		string sPath = Path.GetTempFileName();
		File.WriteAllText(sPath, sText, new UTF8Encoding(false));
		return sPath;
	}

	public static string MakeMarc(string sMnemonic)
	{
		string sPath = Path.GetTempFileName();
		new MARC21().MMaker(TempFile(sMnemonic), sPath);
		return sPath;
	}

	static string Bytes(string sPath)
	{
		return Latin1.GetString(File.ReadAllBytes(sPath));
	}

	/// <summary>
	/// The checks run on each record: its length field must equal its bytes plus the 0x1D removed
	/// by Split, and each entry's offset plus length from the base must end on 0x1E. For example,
	/// base 49 and entry 245001800005 point at 49 + 5 + 18 - 1 = 71.
	/// </summary>
	static void AssertCountsInBytes(string sPath)
	{
		foreach (string r in Bytes(sPath).Split(new char[] { '\u001D' }, StringSplitOptions.RemoveEmptyEntries))
		{
			Assert.Equal(r.Length + 1, int.Parse(r.Substring(0, 5)));
			int iBase = int.Parse(r.Substring(12, 5));
			for (int i = 24; i < iBase - 1; i += 12)
			{
				Assert.Equal('\u001E', r[iBase + int.Parse(r.Substring(i + 7, 5)) + int.Parse(r.Substring(i + 3, 4)) - 1]);
			}
		}
	}

	[Fact]
	public void MarcFileWritesMnemonicsInEachSet()
	{
		string sMarc = MakeMarc(MARC8 + UTF8), sOut = Path.GetTempFileName();
		Assert.Equal(2, m.MarcFile(sMarc, sOut));
		Assert.Equal(0, m.GetError);
		Assert.Equal(Lines(MARC8 + UTF8), File.ReadAllText(sOut));
		Assert.Equal(2, m.MarcFileEx(sMarc, sOut, 1));
		Assert.Contains(Lines("nam\\\\2200049\\a\\4500\n=001  ocm2\n=245  10$a{Lstrok}{acute}od{acute}z caf{acute}e."), File.ReadAllText(sOut));
		m.MarcFileEx(sMarc, sOut, 2);
		Assert.Contains(Lines("nam\\a2200049\\a\\4500\n=001  ocm1\n=245  10$aCafe\u0301 /$c\u00A9 \u0141."), File.ReadAllText(sOut));
		m.MarcFileEx(sMarc, sOut, 3);
		Assert.Contains("$aCaf\u00E2e /$c\u00C3 \u00A1.", Bytes(sOut));
		Assert.Equal(-1, m.MarcFile(sMarc + ".missing", sOut));
		Assert.Equal(-99, m.GetError);
	}

	[Fact]
	public void MMakerCountsInBytesInEachSet()
	{
		string sMrk = TempFile(MARC8 + UTF8), sOut = Path.GetTempFileName();
		Assert.Equal(2, m.MMaker(sMrk, sOut));
		AssertCountsInBytes(sOut);
		// Counts are in bytes: "10\x1FaŁódź café." is 14 chars but 18 UTF-8 bytes, hence 0019 with
		// the terminator.
		Assert.Contains("nam a2200049 a 4500001000500000245001900005\u001Eocm2\u001E10\u001Fa\u00C5\u0081\u00C3\u00B3d\u00C5\u00BA", Bytes(sOut));
		Assert.Equal(2, m.MMakerEx(sMrk, sOut, 1));
		AssertCountsInBytes(sOut);
		// After flag 1, no leader keeps 'a' at position 9.
		Assert.DoesNotContain("nam a", Bytes(sOut));
		Assert.Contains("\u001Fa\u00A1\u00E2od\u00E2z caf\u00E2e.", Bytes(sOut));
		Assert.Equal(2, m.MMakerEx(sMrk, sOut, 2));
		AssertCountsInBytes(sOut);
		Assert.Contains("nam a2200049 a 4500001000500000245002100005\u001Eocm1\u001E10\u001FaCafe\u00CC\u0081 /\u001Fc\u00C2\u00A9 \u00C5\u0081.", Bytes(sOut));
	}

	[Fact]
	public void StreamsTurnMarcIntoMnemonicsAndBack()
	{
		string sMarc = m.Mnemonic2Stream(MARC8);
		Assert.Equal("00073nam  2200049 a 4500001000500000245001800005\u001Eocm1\u001E10\u001FaCaf\u00E2e /\u001Fc\u00C3 \u00A1.\u001E\u001D", sMarc);
		Assert.Equal(Lines(MARC8), m.MARC2Stream(sMarc));
		// Flag 2 is passed both ways to keep the UTF-8 record in UTF-8.
		Assert.Equal(Lines(UTF8), m.MARC2Stream(m.Mnemonic2Stream(UTF8, 2), 2));
	}

	[Fact]
	public void ConvertFileBetweenMarc8AndUtf8()
	{
		string sMarc = MakeMarc(MARC8), sUtf8 = Path.GetTempFileName(), sBack = Path.GetTempFileName();
		m.ConvertFile(sMarc, sUtf8, MARC21.UTF8_SET);
		Assert.Equal("nam a", Bytes(sUtf8).Substring(5, 5));
		Assert.Contains("Cafe\u0301 /\u001Fc\u00A9 \u0141.", File.ReadAllText(sUtf8));
		m.ConvertFile(sUtf8, sBack, MARC21.MARC8_SET);
		Assert.Equal(File.ReadAllBytes(sMarc), File.ReadAllBytes(sBack));

		// Characters MARC-8 lacks, including one beyond U+FFFF, become hex references in MARC-8
		// and real characters again in UTF-8.
		string sGreek = MakeMarc(UTF8.Replace("café", "\u03A9 \U0001F600"));
		m.ConvertFile(sGreek, sBack, MARC21.MARC8_SET);
		Assert.Contains("&#x03A9; &#x1F600;", Bytes(sBack));
		m.ConvertFile(sBack, sUtf8, MARC21.UTF8_SET);
		Assert.Contains("\u03A9 \U0001F600.", File.ReadAllText(sUtf8));
	}

	[Fact]
	public void AddAndDeleteFieldsInMarcAndMnemonicFiles()
	{
		string sMarc = MakeMarc(MARC8 + UTF8), sOrig = Bytes(sMarc), sOut = Path.GetTempFileName();
		// Tab-separated fields land in tag order, 020 before 245 and 500 after, and deleting both
		// from two records restores the original bytes.
		Assert.Equal(2, m.Add_Field(sMarc, "=500  \\\\$aNote.\t=020  \\\\$a123"));
		m.MarcFile(sMarc, sOut);
		Assert.Contains(Lines("=001  ocm2\n=020  \\\\$a123\n=245  10$aŁódź café.\n=500  \\\\$aNote.\n\n"), File.ReadAllText(sOut));
		Assert.Equal(4, m.Delete_Field(sMarc, "=500\t=020"));
		Assert.Equal(sOrig, Bytes(sMarc));

		string sMrk = TempFile(MARC8);
		Assert.Equal(1, m.Add_Field(sMrk, "=020  \\\\$a123"));
		Assert.Equal(Lines(MARC8.Replace("=245", "=020  \\\\$a123\n=245")), File.ReadAllText(sMrk));
		Assert.Equal(1, m.Delete_Field(sMrk, "=020"));
		Assert.Equal(Lines(MARC8), File.ReadAllText(sMrk));
		// A spec without a leading '=' returns -1, and a missing file returns -99.
		Assert.Equal(-1, m.Add_Field(sMrk, "020"));
		Assert.Equal(-1, m.Delete_Field(sMrk, "020"));
		Assert.Equal(-99, m.Add_Field(sMrk + ".missing", "=020"));
		Assert.Equal(-99, m.Delete_Field(sMrk + ".missing", "=020"));

		// The second record has no closing blank line and still receives the field.
		File.WriteAllText(sMrk, MARC8 + "\n" + MARC8.TrimEnd('\n'));
		Assert.Equal(2, m.Add_Field(sMrk, "=500  \\\\$aNote."));
		Assert.Equal(Lines(MARC8 + MARC8).Replace(Lines("\n\n"), Lines("\n=500  \\\\$aNote.\n\n")), File.ReadAllText(sMrk));
		// A file holding no record is left unchanged and 0 is returned.
		File.WriteAllText(sMrk, "12345 not a record");
		Assert.Equal(0, m.Add_Field(sMrk, "=500  \\\\$aNote."));
		Assert.Equal(0, m.Delete_Field(sMrk, "=500"));
		Assert.Equal("12345 not a record", File.ReadAllText(sMrk));

		string sRecord = m.Mnemonic2Stream(MARC8);
		string sAdded = m.Add_Field_Stream(sRecord, "=500  \\\\$aNote.");
		Assert.Contains(Lines("=500  \\\\$aNote.\n"), m.MARC2Stream(sAdded));
		Assert.Equal(sRecord, m.Delete_Field_Stream(sAdded, "=500"));
		Assert.Equal(sRecord, m.Delete_Field_Stream(sRecord, "=500"));
	}

	[Fact]
	public void EntitiesAndUnicodeCharacters()
	{
		Assert.Equal("é é", m.UnEscapeEntities("&#x00E9; &#233;"));
		Assert.True(m.ContainsUnicodeCharacter("\u0141"));
		// Ł (U+0141) counts as Unicode, but é (U+00E9) does not.
		Assert.False(m.ContainsUnicodeCharacter("caf\u00E9"));
	}

	[Fact]
	public void RoundTripKeepsEveryByte()
	{
		// The record's 001 and 245 fields mix escapes, plain backslashes and hex bytes, and a trip
		// through mnemonics must give back the same bytes.
		string sMarc = MakeMarc("=LDR  00000nam\\\\2200000\\\\\\4500\n=001  a{bsol}b\\c\n=245  00$aPrice {dollar}5 {lcub}x{rcub} a\\b {esc}(B{AF}{88}.\n\n");
		Assert.Contains("\u001Ea\\b c\u001E00\u001FaPrice $5 {x} a\\b \u001B(B\u00AF\u0088.\u001E", Bytes(sMarc));
		string sMrk = Path.GetTempFileName(), sBack = Path.GetTempFileName();
		m.MarcFile(sMarc, sMrk);
		m.MMaker(sMrk, sBack);
		Assert.Equal(File.ReadAllBytes(sMarc), File.ReadAllBytes(sBack));
	}

	[Fact]
	public void CombiningMarksKeepTheirOrderBothWays()
	{
		// Two marks before a letter follow it in the same order in UTF-8 and return to their place
		// in MARC-8.
		string sMarc = MakeMarc(MARC8.Replace("Caf{acute}e", "{acute}{grave}e")), sUtf8 = Path.GetTempFileName(), sBack = Path.GetTempFileName();
		m.ConvertFile(sMarc, sUtf8, MARC21.UTF8_SET);
		Assert.Contains("$ae\u0301\u0300 /", File.ReadAllText(sUtf8).Replace('\u001F', '$'));
		m.ConvertFile(sUtf8, sBack, MARC21.MARC8_SET);
		Assert.Equal(File.ReadAllBytes(sMarc), File.ReadAllBytes(sBack));
		Assert.Contains("Łódź e\u0301\u0300.", File.ReadAllText(MakeMarc(UTF8.Replace("café", "{acute}{grave}e"))));
	}

	[Fact]
	public void MalformedRecordIsCountedAndSkipped()
	{
		string sMarc = MakeMarc(MARC8), sMrk = Path.GetTempFileName();
		// The garbage chunk between two good records is counted in GetError and skipped.
		File.WriteAllText(sMarc, Bytes(sMarc) + "garbage\u001D" + Bytes(sMarc), Latin1);
		Assert.Equal(2, m.MarcFile(sMarc, sMrk));
		Assert.Equal(1, m.GetError);
		Assert.Equal(Lines(MARC8 + MARC8), File.ReadAllText(sMrk));
	}
}
