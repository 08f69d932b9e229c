/*
 * Converts MARC records between binary ISO 2709 form, the mnemonic text form (=TAG lines with
 * {name} escapes) and MARCXML, and between the MARC-8 and UTF-8 character sets. Every input is
 * read as bytes into records held as lists of {tag, data} byte strings. Recode changes their set,
 * and WriteMarc, WriteMnemonic or the XmlWriter in ReadMARCXML writes them out. Record counts are
 * returned, and rejected records are counted in iError. XML steps run through Transform on
 * temporary files named by TempFile, which the callers delete once done, and the MARC-8 tables are
 * loaded once by the static constructor.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Xml;
using System.Xml.Xsl;
using System.Text.RegularExpressions;

namespace mengine60
{
	public class mengine60
	{
		public enum XSLT_ENGINE
		{
			MSXML = 1,
			SAXON = 2
		}

		/// <summary>
		/// When non-empty, temporary files go here instead of the system temp folder.
		/// </summary>
		public string local_TempPath = "";
		public XSLT_ENGINE Set_XSLT_Engine = XSLT_ENGINE.MSXML;
		public string XSLTError = "";

		public void CharacterConversion(string sSource, string sDest, int codepage)
		{
			int iError;
			// Codepage 2 targets UTF-8 and 3 MARC-8. Any other value keeps each record's data as
			// it is and only rebuilds leader numbers and directory.
			Rewrite(sSource, sDest, true, true, codepage == 2 ? 1 : codepage == 3 ? 0 : -1, false, out iError);
		}

		public int ReadMarc(ref string sSource, ref string sDest, out int iError, int lSet = 1)
		{
			// lSet 4 converts to UTF-8 and 5 to MARC-8 before writing. lSet 2 writes control and
			// non-ASCII bytes as they are instead of as {name} escapes.
			return Rewrite(sSource, sDest, true, false, lSet == 4 ? 1 : lSet == 5 ? 0 : -1, lSet == 2, out iError);
		}

		public int ReadMnemonic(ref string sSource, ref string sDest, out int iError, int lSet = 1)
		{
			// lSet 2 converts records to UTF-8 and 3 to MARC-8; other values keep each record's
			// own set.
			return Rewrite(sSource, sDest, false, true, lSet == 2 ? 1 : lSet == 3 ? 0 : -1, false, out iError);
		}

		public int ReadMARCXML(ref string sSource, ref string sDest, bool bNamespace, out int iError)
		{
			iError = 0;
			// Chunks that fail to parse are counted in iError and left out of the XML.
			List<List<string[]>> lRecords = Records(File.ReadAllBytes(sSource), true, ref iError);
			// An empty prefix puts the elements in the default namespace; "marc" writes them as
			// marc:record and so on.
			string p = bNamespace ? "marc" : "";
			string ns = "http://www.loc.gov/MARC21/slim";
			XmlWriterSettings xs = new XmlWriterSettings();
			xs.Indent = true;
			xs.Encoding = new UTF8Encoding(false);
			using (XmlWriter w = XmlWriter.Create(sDest, xs))
			{
				w.WriteStartElement(p, "collection", ns);
				foreach (List<string[]> r in lRecords)
				{
					// MARC-8 records are converted first, which also sets leader position 9 to 'a'
					// in the written leader.
					Recode(r, true);
					w.WriteStartElement(p, "record", ns);
					w.WriteElementString(p, "leader", ns, r[0][1]);
					for (int i = 1; i < r.Count; i++)
					{
						string s = Utf8Text(r[i][1]);
						w.WriteStartElement(p, IsControl(r[i][0]) ? "controlfield" : "datafield", ns);
						w.WriteAttributeString("tag", r[i][0]);
						if (IsControl(r[i][0]))
						{
							w.WriteString(s);
						}
						else
						{
							// Padding keeps a data field shorter than its two indicators from
							// making Substring throw.
							s = s.PadRight(2);
							w.WriteAttributeString("ind1", s.Substring(0, 1));
							w.WriteAttributeString("ind2", s.Substring(1, 1));
							foreach (string sSubfield in Subfields(s))
							{
								w.WriteStartElement(p, "subfield", ns);
								w.WriteAttributeString("code", sSubfield.Substring(0, 1));
								w.WriteString(sSubfield.Substring(1));
								w.WriteEndElement();
							}
						}
						w.WriteEndElement();
					}
					w.WriteEndElement();
				}
				w.WriteEndElement();
			}
			return lRecords.Count;
		}

		public int ReadXMLtoXML(ref string sSource, ref string sDest, ref string sXSLT, out int iError)
		{
			// Returns 1 with iError 0, or 0 with iError -1 and the processor's message in
			// XSLTError.
			iError = -1;
			if (Transform(sSource, sXSLT, sDest))
			{
				iError = 0;
				return 1;
			}
			return 0;
		}

		public int ReadMARCXMLtoMARC(ref string sSource, ref string sDest, ref string sXSLT, out int iError, int lSet)
		{
			string sTemp = TempFile();
			int rValue = 0;
			iError = -1;
			// Whatever the stylesheet writes is compiled as mnemonic text; on failure sDest is not
			// written and 0 is returned.
			if (Transform(sSource, sXSLT, sTemp))
			{
				rValue = ReadMnemonic(ref sTemp, ref sDest, out iError, lSet);
			}
			// File.Delete does not throw for a path never created, so this also runs after a
			// failed transform.
			File.Delete(sTemp);
			return rValue;
		}

		public string ReadMARCXMLStreamtoMARC(string sXML, string sXSLT, bool bRemote, out int iError, int lSet)
		{
			string sSource = TempFile();
			string sDest = TempFile();
			string sStylesheet = bRemote ? TempFile() : sXSLT;
			File.WriteAllText(sSource, sXML, new UTF8Encoding(false));
			if (bRemote)
			{
				new System.Net.WebClient().DownloadFile(sXSLT, sStylesheet);
			}
			ReadMARCXMLtoMARC(ref sSource, ref sDest, ref sStylesheet, out iError, lSet);
			// sDest exists only if the transform succeeded. Its bytes are read as UTF-8 for lSet 2
			// and as code page 1252 otherwise, and an empty string means nothing was produced.
			string sRecords = File.Exists(sDest) ? Encoding.GetEncoding(lSet == 2 ? 65001 : 1252).GetString(File.ReadAllBytes(sDest)) : "";
			File.Delete(sSource);
			File.Delete(sDest);
			if (bRemote)
			{
				File.Delete(sStylesheet);
			}
			return sRecords;
		}

		public int ReadXMLtoMARC(ref string sSource, ref string sDest, ref string sXSLT, ref string sMARCXSLT, out int iError, int lSet)
		{
			string sTemp = TempFile();
			int rValue = 0;
			iError = -1;
			// sXSLT's output becomes the input of sMARCXSLT, whose output is compiled as in
			// ReadMARCXMLtoMARC.
			if (Transform(sSource, sXSLT, sTemp))
			{
				rValue = ReadMARCXMLtoMARC(ref sTemp, ref sDest, ref sMARCXSLT, out iError, lSet);
			}
			File.Delete(sTemp);
			return rValue;
		}

		public int ReadMARCtoXML(ref string sSource, ref string sDest, ref string sXSLT, out int iError)
		{
			string sTemp = TempFile();
			// The intermediate MARCXML uses the marc prefix. rValue keeps the record count unless
			// the transform fails.
			int rValue = ReadMARCXML(ref sSource, ref sTemp, true, out iError);
			if (!Transform(sTemp, sXSLT, sDest))
			{
				rValue = 0;
				iError = -1;
			}
			File.Delete(sTemp);
			return rValue;
		}

		public int Split_MARCFile(ref string sSource, ref string sDest, int records)
		{
			// Latin-1 keeps every byte through the text match. Each match is one record through
			// its 0x1D, and bytes after the last 0x1D are not written.
			MatchCollection lRecords = Regex.Matches(Latin1.GetString(File.ReadAllBytes(sSource)), "[^\x1D]*\x1D");
			Directory.CreateDirectory(sDest);
			int iFiles = 0;
			// For example, 5 records with records = 2 give files 00000000 and 00000001 with two
			// records each and 00000002 with one, and the method returns 3.
			for (int i = 0; i < lRecords.Count; i += records, iFiles++)
			{
				StringBuilder sb = new StringBuilder();
				for (int k = i; k < i + records && k < lRecords.Count; k++)
				{
					sb.Append(lRecords[k].Value);
				}
				File.WriteAllBytes(Path.Combine(sDest, "msplit" + iFiles.ToString("D8") + ".mrc"), Latin1.GetBytes(sb.ToString()));
			}
			return iFiles;
		}

		public void Join_MARCFile(ref string sSource, ref string sDest)
		{
			using (FileStream FS = File.Create(sDest))
			{
				// Blank entries are skipped, and files are appended byte for byte in the order
				// listed into a file that File.Create truncates first.
				foreach (string sFile in sSource.Split(';'))
				{
					if (sFile.Trim().Length > 0)
					{
						byte[] bData = File.ReadAllBytes(sFile.Trim());
						FS.Write(bData, 0, bData.Length);
					}
				}
			}
		}

		public int Delimited_Output(ref string sSource, ref string sDest, ref string sArgs, bool IsMarc)
		{
			// Returns -99 for a missing source, -1 when sArgs names no field, and 0 once the text
			// is written as UTF-8 without a BOM.
			if (!File.Exists(sSource))
			{
				return -99;
			}
			string sText = Delimited(File.ReadAllBytes(sSource), sArgs, IsMarc);
			if (sText == null)
			{
				return -1;
			}
			File.WriteAllText(sDest, sText, new UTF8Encoding(false));
			return 0;
		}

		public string Delimited_Output_Stream(ref string sSource, ref string sArgs, bool IsMarc)
		{
			// Text with no char above 0xFF is taken back to bytes through code page 1252 for
			// binary MARC, and anything else through UTF-8. A null result becomes "".
			return Delimited(Encoding.GetEncoding(IsMarc && RecognizeUTF8(sSource.ToCharArray(), false) == 0 ? 1252 : 65001).GetBytes(sSource), sArgs, IsMarc) ?? "";
		}

		// A line a record: for each spec (LDR, 001, 245, 245$a) its values joined by ';', the specs separated by a tab; null when sArgs names no field.
		private string Delimited(byte[] bData, string sArgs, bool IsMarc)
		{
			List<string> lSpecs = new List<string>();
			foreach (string sSpec in sArgs.Split(','))
			{
				if (sSpec.Trim().Length > 0)
				{
					lSpecs.Add(sSpec.Trim());
				}
			}
			if (lSpecs.Count == 0)
			{
				return null;
			}
			int iError = 0;
			StringBuilder sb = new StringBuilder();
			foreach (List<string[]> r in Records(bData, IsMarc, ref iError))
			{
				Recode(r, true);
				List<string> lColumns = new List<string>();
				foreach (string sSpec in lSpecs)
				{
					List<string> lValues = new List<string>();
					// For example, "245$c" gives tag 245 and code c, while "245" gives no code.
					string sTag = sSpec.Substring(0, Math.Min(3, sSpec.Length));
					string sCode = sSpec.Length > 4 ? sSpec.Substring(4, 1) : "";
					foreach (string[] aField in r)
					{
						if (aField[0] != sTag)
						{
							continue;
						}
						string sData = Utf8Text(aField[1]);
						if (IsControl(aField[0]))
						{
							lValues.Add(sData);
							continue;
						}
						// Two 650 fields $aA$xB and $aC give "A B;C" for spec 650 and "A;C" for
						// 650$a.
						List<string> lSubfields = new List<string>();
						foreach (string sSubfield in Subfields(sData))
						{
							if (sCode == "" || sSubfield.Substring(0, 1) == sCode)
							{
								lSubfields.Add(sSubfield.Substring(1));
							}
						}
						if (sCode == "")
						{
							lValues.Add(string.Join(" ", lSubfields.ToArray()));
						}
						else
						{
							lValues.AddRange(lSubfields);
						}
					}
					// A spec matching nothing still adds an empty column, so each line has one
					// column per spec.
					lColumns.Add(string.Join(";", lValues.ToArray()));
				}
				sb.Append(string.Join("\t", lColumns.ToArray()) + Environment.NewLine);
			}
			return sb.ToString();
		}

		public int RecognizeUTF8(char[] chars, bool bBytes = true)
		{
			// Returns 1 at the first char above 0xFF. With bBytes, a complete UTF-8 sequence also
			// returns 1: a lead byte C2–DF, E0–EF or F0–F4 followed by one, two or three bytes
			// 80–BF. For example, C3 A9 returns 1, while a lone C3 or plain ASCII returns 0.
			for (int i = 0; i < chars.Length; i++)
			{
				if (chars[i] > '\xFF')
				{
					return 1;
				}
				if (bBytes && chars[i] >= '\xC2' && chars[i] <= '\xF4')
				{
					int n = chars[i] < '\xE0' ? 1 : chars[i] < '\xF0' ? 2 : 3;
					int k = 1;
					while (k <= n && i + k < chars.Length && chars[i + k] >= '\x80' && chars[i + k] <= '\xBF')
					{
						k++;
					}
					if (k > n)
					{
						return 1;
					}
				}
			}
			return 0;
		}

		public string CatchEntities(string sString, int lSet, bool bMnemonics)
		{
			if (bMnemonics)
			{
				// For lSet 2 the text goes to UTF-8 bytes, through Unmnemonic in UTF-8 mode and
				// back to text. Otherwise Unmnemonic reads it as MARC-8 bytes.
				sString = lSet == 2 ? Utf8Text(Unmnemonic(Utf8Bytes(sString), true)) : Unmnemonic(sString, false);
			}
			// &#xE9; and &#233; both become é for lSet 2. Otherwise FromUnicode converts the
			// character to MARC-8, writing a hex reference again if MARC-8 has no byte for it.
			// ConvertFromUtf32 throws for surrogate values or values above 0x10FFFF.
			return Regex.Replace(sString, "&#(x[0-9A-Fa-f]+|[0-9]+);", m =>
			{
				string sChar = char.ConvertFromUtf32(m.Groups[1].Value[0] == 'x' ? Convert.ToInt32(m.Groups[1].Value.Substring(1), 16) : Convert.ToInt32(m.Groups[1].Value));
				return lSet == 2 ? sChar : FromUnicode(sChar);
			});
		}

		private string TempFile()
		{
			// Only a unique name is made; no file is created.
			return Path.Combine(local_TempPath.Length > 0 ? local_TempPath : Path.GetTempPath(), Guid.NewGuid().ToString() + ".tmp");
		}

		// MSXML: .NET's own XSLT processor; SAXON: Saxon-HE run with java. A failure leaves the processor's message in XSLTError.
		private bool Transform(string sSource, string sXSLT, string sDest)
		{
			XSLTError = "";
			try
			{
				if (Set_XSLT_Engine == XSLT_ENGINE.SAXON)
				{
					string sJar = Environment.GetEnvironmentVariable("SAXON_JAR");
					// The jar path comes from SAXON_JAR when it is set. The three paths are quoted
					// in Saxon's -s:, -xsl: and -o: options so they may hold spaces.
					ProcessStartInfo pInfo = new ProcessStartInfo("java", "-cp \"" + (string.IsNullOrEmpty(sJar) ? "/usr/share/java/Saxon-HE.jar" : sJar) + "\" net.sf.saxon.Transform \"-s:" + sSource + "\" \"-xsl:" + sXSLT + "\" \"-o:" + sDest + "\"");
					pInfo.UseShellExecute = false;
					pInfo.RedirectStandardError = true;
					using (Process pSaxon = Process.Start(pInfo))
					{
						// Standard error is read to its end before WaitForExit, so a full pipe
						// cannot stall the child while this side waits.
						string sMessage = pSaxon.StandardError.ReadToEnd();
						pSaxon.WaitForExit();
						if (pSaxon.ExitCode != 0)
						{
							// The exception lets the catch below store Saxon's message in
							// XSLTError, as for the .NET engine.
							throw new Exception(sMessage.Trim());
						}
					}
				}
				else
				{
					XslCompiledTransform xslt = new XslCompiledTransform();
					xslt.Load(sXSLT);
					xslt.Transform(sSource, sDest);
				}
				return true;
			}
			catch (Exception ex)
			{
				XSLTError = ex.Message;
				return false;
			}
		}

		// MARC-8 (Latin) by byte: its mnemonic and its Unicode character, from marc8-latin.tsv; combining marks are E0-FE.
		private static string[] aNames = new string[256];
		private static char[] aUnicode = new char[256];
		/// <summary>
		/// Code page 28591 maps bytes 0–255 one to one onto chars U+0000–U+00FF, which is what lets
		/// byte strings pass through string code unchanged.
		/// </summary>
		private static Encoding Latin1 = Encoding.GetEncoding(28591);

		/// <summary>
		/// Rows are a hex byte, a mnemonic and a hex Unicode value. A '-' leaves the entry empty
		/// (null name, '\0' char), and rows starting with '#' or lacking three columns are skipped.
		/// </summary>
		static mengine60()
		{
			using (StreamReader SR = new StreamReader(typeof(mengine60).Assembly.GetManifestResourceStream("marc8-latin.tsv")))
			{
				while (SR.Peek() > -1)
				{
					string[] aRow = SR.ReadLine().Split('\t');
					if (aRow.Length == 3 && !aRow[0].StartsWith("#"))
					{
						int b = Convert.ToInt32(aRow[0], 16);
						aNames[b] = aRow[1] == "-" ? null : aRow[1];
						aUnicode[b] = aRow[2] == "-" ? '\0' : (char)Convert.ToInt32(aRow[2], 16);
					}
				}
			}
		}

		// Records are held as lists of {tag, data}, the leader first as "LDR"; data are byte strings (one char a byte).
		private static string Utf8Text(string sBytes)
		{
			// Malformed UTF-8 becomes U+FFFD under Encoding.UTF8's default replacement.
			return Encoding.UTF8.GetString(Latin1.GetBytes(sBytes));
		}

		private static string Utf8Bytes(string sText)
		{
			// For example, "Ł" becomes the two chars \xC5\x81.
			return Latin1.GetString(Encoding.UTF8.GetBytes(sText));
		}

		// A data field's subfields after its indicators, each its code then its data; empty ones passed over.
		private static List<string> Subfields(string sData)
		{
			// Element 0 holds the indicators before the first 0x1F, so "10\x1FaX\x1F\x1FcY" gives
			// ["aX", "cY"]. Dropping empty pieces keeps callers' Substring(0, 1) from throwing.
			List<string> lSubfields = new List<string>(sData.Split('\x1F'));
			lSubfields.RemoveAt(0);
			lSubfields.RemoveAll(sSubfield => sSubfield.Length == 0);
			return lSubfields;
		}

		private static bool IsControl(string sTag)
		{
			// Control fields have no indicators or subfields.
			return sTag == "LDR" || sTag.StartsWith("00");
		}

		private int Rewrite(string sSource, string sDest, bool bFromMarc, bool bToMarc, int iToUtf8, bool bRaw, out int iError)
		{
			iError = 0;
			List<List<string[]>> lRecords = Records(File.ReadAllBytes(sSource), bFromMarc, ref iError);
			StringBuilder sb = new StringBuilder();
			foreach (List<string[]> r in lRecords)
			{
				if (iToUtf8 > -1)
				{
					Recode(r, iToUtf8 == 1);
				}
				// Leader position 9 'a' marks a UTF-8 record, whose non-ASCII bytes are written as
				// they are; MARC-8 records get {name} escapes unless bRaw is set.
				sb.Append(bToMarc ? WriteMarc(r) : WriteMnemonic(r, !bRaw && r[0][1][9] != 'a'));
			}
			File.WriteAllBytes(sDest, Latin1.GetBytes(sb.ToString()));
			return lRecords.Count;
		}

		private List<List<string[]>> Records(byte[] bData, bool IsMarc, ref int iError)
		{
			string s = Latin1.GetString(bData);
			List<string> lChunks = new List<string>();
			if (IsMarc)
			{
				// The piece after the last 0x1D is usually empty and is skipped below.
				lChunks.AddRange(s.Split('\x1D'));
			}
			else
			{
				StringBuilder sb = new StringBuilder();
				// A UTF-8 BOM, seen as chars EF BB BF, is dropped and CRs are removed. Lines
				// starting with '=' are gathered, and a blank line closes a record; the appended
				// "\n" closes the last one when the file lacks a final blank line. Other lines are
				// ignored.
				foreach (string sLine in ((s.StartsWith("\xEF\xBB\xBF") ? s.Substring(3) : s) + "\n").Replace("\r", "").Split('\n'))
				{
					if (sLine.StartsWith("="))
					{
						sb.Append(sLine + "\n");
					}
					else if (sLine.Trim().Length == 0)
					{
						lChunks.Add(sb.ToString());
						sb.Length = 0;
					}
				}
			}
			List<List<string[]>> lRecords = new List<List<string[]>>();
			foreach (string sChunk in lChunks)
			{
				// Whitespace-only chunks are not errors, and TrimStart drops line breaks between
				// binary records.
				if (sChunk.Trim().Length > 0)
				{
					List<string[]> r = IsMarc ? ParseMarc(sChunk.TrimStart()) : ParseMnemonic(sChunk.TrimEnd('\n').Split('\n'));
					if (r == null)
					{
						iError++;
					}
					else
					{
						lRecords.Add(r);
					}
				}
			}
			return lRecords;
		}

		private List<string[]> ParseMarc(string s)
		{
			int iEnd = s.IndexOf('\x1E');
			// The first 0x1E ends the directory, which must hold whole 12-byte entries after the
			// 24-byte leader; for example, an end at 48 gives two fields.
			if (iEnd < 24 || (iEnd - 24) % 12 != 0)
			{
				return null;
			}
			int n = (iEnd - 24) / 12;
			// Only tags come from the directory, and data are taken by order between 0x1E
			// terminators. The final terminator leaves one extra piece, hence more than n.
			string[] aData = s.Substring(iEnd + 1).Split('\x1E');
			if (aData.Length <= n)
			{
				return null;
			}
			List<string[]> r = new List<string[]>();
			r.Add(new string[] { "LDR", s.Substring(0, 24) });
			for (int i = 0; i < n; i++)
			{
				r.Add(new string[] { s.Substring(24 + i * 12, 3), aData[i] });
			}
			return r;
		}

		private List<string[]> ParseMnemonic(string[] aLines)
		{
			if (!aLines[0].StartsWith("=LDR"))
			{
				return null;
			}
			// Char 15 is leader position 9 after the six chars of "=LDR  "; an 'a' there makes
			// escapes resolve to UTF-8.
			bool bUtf8 = aLines[0].Length > 15 && aLines[0][15] == 'a';
			List<string[]> r = new List<string[]>();
			foreach (string sLine in aLines)
			{
				// Padding keeps lines shorter than four chars from throwing; data start after
				// "=TAG  ".
				string sTag = (sLine + "   ").Substring(1, 3);
				string sData = sLine.Length > 6 ? sLine.Substring(6) : "";
				int k = Math.Min(2, sData.Length);
				// A backslash stands for a space in control fields and indicators, and '$' marks a
				// subfield elsewhere. Literal '$' and control-field backslashes arrive as escapes,
				// as Escape writes them.
				sData = IsControl(sTag) ? sData.Replace('\\', ' ') : sData.Substring(0, k).Replace('\\', ' ') + sData.Substring(k).Replace('$', '\x1F');
				r.Add(new string[] { sTag, Unmnemonic(sData, bUtf8) });
			}
			// Padding to 24 keeps later reads of position 9 and WriteMarc's substrings in range.
			r[0][1] = r[0][1].PadRight(24);
			return r;
		}

		private string WriteMarc(List<string[]> r)
		{
			StringBuilder sDirectory = new StringBuilder();
			StringBuilder sData = new StringBuilder();
			for (int i = 1; i < r.Count; i++)
			{
				// Each directory entry holds the tag, the length with its 0x1E in four digits, and
				// the offset in five. For example, 001 "ocm1" gives 001000500000, and a following
				// 18-byte 245 gives 245001800005.
				sDirectory.Append(r[i][0] + (r[i][1].Length + 1).ToString("D4") + sData.Length.ToString("D5"));
				sData.Append(r[i][1] + "\x1E");
			}
			// For example, two entries give a base of 24 + 24 + 1 = 49, and 23 data bytes give a
			// length of 49 + 23 + 1 = 73.
			int iBase = 24 + sDirectory.Length + 1;
			// Only positions 5–11 and 17–23 of the old leader survive; the length and base address
			// are recomputed.
			return (iBase + sData.Length + 1).ToString("D5") + r[0][1].Substring(5, 7) + iBase.ToString("D5") + r[0][1].Substring(17, 7) + sDirectory + "\x1E" + sData + "\x1D";
		}

		private string WriteMnemonic(List<string[]> r, bool bMnemonics)
		{
			StringBuilder sb = new StringBuilder();
			foreach (string[] aField in r)
			{
				string s = aField[1];
				int k = Math.Min(2, s.Length);
				s = IsControl(aField[0]) ? Escape(s, true, bMnemonics) : s.Substring(0, k).Replace(' ', '\\') + Escape(s.Substring(k), false, bMnemonics);
				sb.Append("=" + aField[0] + "  " + s + Environment.NewLine);
			}
			// The blank line after each record is what Records reads as its end.
			return sb.Append(Environment.NewLine).ToString();
		}

		private string Escape(string s, bool bControl, bool bMnemonics)
		{
			StringBuilder sb = new StringBuilder();
			foreach (char c in s)
			{
				// Because '$' and '\' carry meaning in the text form, literal '$', '{', '}' and
				// control-field '\' are always escaped, and with bMnemonics so are bytes below
				// 0x20 or above 0x7F.
				if (c == '\x1F' && !bControl)
				{
					sb.Append('$');
				}
				else if (c == ' ' && bControl)
				{
					sb.Append('\\');
				}
				else if (c == '$' || c == '{' || c == '}' || (c == '\\' && bControl) || (bMnemonics && (c < ' ' || c > '\x7F')))
				{
					// A byte with no name in the table is written as {HH}, which Unmnemonic reads
					// back.
					sb.Append("{" + (aNames[c] ?? ((int)c).ToString("X2")) + "}");
				}
				else
				{
					sb.Append(c);
				}
			}
			return sb.ToString();
		}

		// Mnemonics and {HH} to bytes: MARC-8 bytes, or (bUtf8) the UTF-8 bytes of their characters, combining marks after the letter that follows.
		private string Unmnemonic(string s, bool bUtf8)
		{
			StringBuilder sb = new StringBuilder();
			string sMarks = "";
			int iLen;
			for (int i = 0; i < s.Length; i += iLen)
			{
				// A '{' with a later '}' is tried as a table name and then as two hex digits;
				// otherwise, and for a '{' with no '}', one char is copied.
				int iEnd = s[i] == '{' ? s.IndexOf('}', i) : -1;
				string sName = iEnd > 0 ? s.Substring(i + 1, iEnd - i - 1) : "";
				int b = iEnd > 0 ? Array.IndexOf(aNames, sName) : -1;
				string sPiece;
				iLen = sName.Length + 2;
				if (b > -1)
				{
					sPiece = bUtf8 && aUnicode[b] != '\0' ? Utf8Bytes(aUnicode[b].ToString()) : ((char)b).ToString();
				}
				else if (iEnd > 0 && Regex.IsMatch(sName, "^[0-9A-Fa-f]{2}$"))
				{
					sPiece = ((char)Convert.ToInt32(sName, 16)).ToString();
				}
				else
				{
					iLen = 1;
					// In UTF-8 mode a lead byte takes its continuation bytes along, so marks are
					// never placed inside a character.
					while (bUtf8 && s[i] >= '\xC0' && i + iLen < s.Length && s[i + iLen] >= '\x80' && s[i + iLen] < '\xC0')
					{
						iLen++;
					}
					sPiece = s.Substring(i, iLen);
				}
				// Named marks wait and follow the next piece in UTF-8 mode, so "{acute}{grave}e"
				// gives e, U+0301, U+0300; in MARC-8 mode they stay first.
				if (bUtf8 && b >= 0xE0)
				{
					sMarks += sPiece;
				}
				else
				{
					sb.Append(sPiece + sMarks);
					sMarks = "";
				}
			}
			return sb.Append(sMarks).ToString();
		}

		private void Recode(List<string[]> r, bool bToUtf8)
		{
			// Leader position 9 tells the record's set, and nothing is done when it already
			// matches the target; the leader itself is not converted.
			if ((r[0][1][9] == 'a') == bToUtf8)
			{
				return;
			}
			for (int i = 1; i < r.Count; i++)
			{
				r[i][1] = bToUtf8 ? Utf8Bytes(ToUnicode(r[i][1])) : FromUnicode(Utf8Text(r[i][1]));
			}
			r[0][1] = r[0][1].Substring(0, 9) + (bToUtf8 ? "a" : " ") + r[0][1].Substring(10);
		}

		private string ToUnicode(string s)
		{
			StringBuilder sb = new StringBuilder();
			string sMarks = "";
			foreach (char c in s)
			{
				// Bytes up to 0x7F and unmapped bytes pass through, while mapped marks from 0xE0
				// up are held back and follow the next char.
				char u = c > '\x7F' && aUnicode[c] != '\0' ? aUnicode[c] : c;
				if (c >= '\xE0' && u != c)
				{
					sMarks += u;
				}
				else
				{
					sb.Append(u + sMarks);
					sMarks = "";
				}
			}
			// This also restores characters that FromUnicode had written as references.
			return CatchEntities(sb.Append(sMarks).ToString(), 2, false);
		}

		private string FromUnicode(string s)
		{
			// Decomposition splits é into e plus U+0301, which the table can map.
			s = s.Normalize(NormalizationForm.FormD);
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < s.Length; i++)
			{
				char c = s[i];
				int b = Marc8(c);
				// A surrogate pair is read as one code point and i skips its low half, so U+1F600
				// becomes &#x1F600;.
				int iCode = char.IsSurrogatePair(s, i) ? char.ConvertToUtf32(s, i++) : c;
				int iMark;
				// Following marks are written before their base, in MARC-8 order. An unmappable
				// mark ends the loop and is handled as its own char.
				while (i + 1 < s.Length && (iMark = Marc8(s[i + 1])) >= 0xE0)
				{
					sb.Append((char)iMark);
					i++;
				}
				// A char with no MARC-8 byte becomes a reference of at least four hex digits, so Ω
				// gives &#x03A9;.
				sb.Append(b > -1 ? ((char)b).ToString() : "&#x" + iCode.ToString("X4") + ";");
			}
			return sb.ToString();
		}

		private int Marc8(char u)
		{
			// Mapping ASCII to itself also keeps '\0' from matching empty table entries; other
			// chars take the first byte that maps to them, or -1.
			return u < '\x80' ? u : Array.IndexOf(aUnicode, u);
		}
	}
}
