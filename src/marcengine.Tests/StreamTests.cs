/*
 * Checks the engine's version string and its stream helpers. Mnemonic text is written to a temp
 * file and read back by peek, record, line and remainder. Raw MARC records are read under a chosen
 * code page, and strings are converted between encodings.
 */
using System.IO;
using System.Text;
using MARCEngine5;
using Xunit;

public class StreamTests
{
	[Fact]
	public void Version()
	{
		Assert.Equal("5.0.0", new MARC21().MarcEngine_Version);
	}

	[Fact]
	public void WriteThenReadMnemonicRecords()
	{
		MARC21 m = new MARC21();
		string sPath = Path.GetTempFileName();
		object w = m.OpenStreamWriter(sPath);
		Assert.True(m.Write(w, "=LDR  a\n=245  b\n\n=LDR  c\n=245  café\n\n"));
		Assert.True(m.CloseWriteStream(w));

		object r = m.OpenReadStream(sPath);
		Assert.Equal('=', m.Peek(r));
		// A mnemonic record ends at the blank line, and that line is consumed, since the next read
		// starts at "=LDR  c". Returned lines are joined with the platform newline.
		Assert.Equal("=LDR  a" + System.Environment.NewLine + "=245  b" + System.Environment.NewLine, m.ReadNextMnemonicRecord(r));
		Assert.Equal("=LDR  c", m.ReadLine(r));
		// ReadAll returns the rest untouched, keeping the original "\n" separators.
		Assert.Equal("=245  café\n\n", m.ReadAll(r));
		Assert.Equal(-1, m.Peek(r));
		Assert.True(m.CloseReadStream(r));
		// A missing file yields null rather than an exception.
		Assert.Null(m.OpenReadStream(sPath + ".missing"));
	}

	[Theory]
	[InlineData(65001)]
	[InlineData(1252)]
	public void ReadNextMARCRecordReturnsEachRecordWhole(int codepage)
	{
		MARC21 m = new MARC21();
		string sPath = Path.GetTempFileName();
		string[] lRecords = new string[50];
		for (int i = 0; i < lRecords.Length; i++)
		{
			// Each record ends with a field terminator then a record terminator. "D4" pads the
			// index, so 7 becomes "0007".
			lRecords[i] = "00112nam a2200025 a 4500245" + i.ToString("D4") + " Café record " + i + new string('x', 60) + "\u001e\u001d";
		}
		File.WriteAllText(sPath, string.Concat(lRecords), new UTF8Encoding(false));

		object r = m.OpenReadStream(sPath, codepage);
		foreach (string sRecord in lRecords)
		{
			// The file holds UTF-8 bytes, so under 1252 each "é" is expected back as two
			// characters, decoded exactly as the chosen code page reads them.
			Assert.Equal(Encoding.GetEncoding(codepage).GetString(Encoding.UTF8.GetBytes(sRecord)), m.ReadNextMARCRecord(r));
		}
		// Past the last record the reader returns an empty string, not null.
		Assert.Equal("", m.ReadNextMARCRecord(r));
		m.CloseReadStream(r);
	}

	[Fact]
	public void ChangeStringEncodingBetweenUtf8And1252()
	{
		MARC21 m = new MARC21();
		Assert.Equal("café", m.ChangeStringEncoding("café", 2, 1));
		Assert.Equal("café", m.ChangeStringEncoding("café", 1, 2));
		// Windows-1252 has no "Ł", so it cannot survive the conversion.
		Assert.DoesNotContain("Ł", m.ChangeStringEncoding("Łódź", 65001, 1252));
	}
}
