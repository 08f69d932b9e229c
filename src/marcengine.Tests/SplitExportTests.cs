/*
 * xUnit tests of splitting and joining binary MARC files and of tab-separated export from files
 * and strings, built on EngineTests' constants and helpers.
 */
using System;
using System.IO;
using System.Linq;
using MARCEngine5;
using Xunit;

public class SplitExportTests
{
	/// <summary>
	/// Two 650 fields, the first with two subfields, show how repeats are joined.
	/// </summary>
	const string REPEATS = "=LDR  00000nam\\a2200000\\a\\4500\n=001  ocm3\n=650  \\0$aA$xB\n=650  \\0$aC\n\n";
	const string MARC8 = EngineTests.MARC8;
	MARC21 m = new MARC21();

	[Fact]
	public void SplitThenJoinKeepsEveryByte()
	{
		string sMarc = EngineTests.MakeMarc(MARC8 + EngineTests.UTF8 + MARC8 + EngineTests.UTF8 + REPEATS);
		string sFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), sJoined = Path.GetTempFileName();
		// Five records split in twos give three files, the last holding REPEATS alone; joining
		// them in name order restores the input bytes.
		Assert.Equal(3, m.MARCSplit(sMarc, sFolder, 2));
		string[] aFiles = Directory.GetFiles(sFolder).OrderBy(s => s).ToArray();
		Assert.Equal(new string[] { "msplit00000000.mrc", "msplit00000001.mrc", "msplit00000002.mrc" }, aFiles.Select(Path.GetFileName));
		Assert.Equal(File.ReadAllBytes(EngineTests.MakeMarc(REPEATS)), File.ReadAllBytes(aFiles[2]));
		m.MARCJoin(string.Join(";", aFiles), sJoined);
		Assert.Equal(File.ReadAllBytes(sMarc), File.ReadAllBytes(sJoined));
	}

	[Fact]
	public void ExportTabbedFromMarcAndMnemonicFiles()
	{
		string sMrk = EngineTests.TempFile(MARC8 + REPEATS), sOut = Path.GetTempFileName();
		Assert.Equal(1, m.Export_Tabbed_MARC(EngineTests.MakeMarc(MARC8 + REPEATS), "LDR,001,245,245$c,650,650$a", sOut));
		// The leader shows 'a' at position 9 because export converts to UTF-8, and absent fields
		// leave empty columns.
		Assert.Equal(EngineTests.Lines("00073nam a2200049 a 4500\tocm1\tCafe\u0301 / \u00A9 \u0141.\t\u00A9 \u0141.\t\t\n00082nam a2200061 a 4500\tocm3\t\t\tA B;C\tA;C\n"), File.ReadAllText(sOut));
		// Spaces around specs are trimmed, and 0 as the last argument reads mnemonic text.
		Assert.Equal(1, m.Export_Tabbed_MARC(sMrk, "001, 650$a", sOut, 0));
		Assert.Equal(EngineTests.Lines("ocm1\t\nocm3\tA;C\n"), File.ReadAllText(sOut));
		Assert.Equal(0, m.Export_Tabbed_MARC(sMrk, "", sOut, 0));
		Assert.Equal(-1, m.GetError);
		Assert.Equal(0, m.Export_Tabbed_MARC(sMrk + ".missing", "001", sOut, 0));
		Assert.Equal(-99, m.GetError);
	}

	[Fact]
	public void ExportTabbedFromStrings()
	{
		Assert.Equal(EngineTests.Lines("ocm1\t\u00A9 \u0141.\nocm3\t\n"), m.Export_Tabbed_MARC_Stream(m.Mnemonic2Stream(MARC8 + REPEATS), "001,245$c"));
		Assert.Equal(EngineTests.Lines("ocm1\nocm3\n"), m.Delimited_Output_Stream(MARC8 + REPEATS, "001", false));
	}
}
