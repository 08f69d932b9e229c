/*
 * Wraps a file-based MARC conversion engine so COM clients can convert between binary MARC,
 * mnemonic text, MARCXML and other XML, either on files or on strings. Every operation builds a
 * new mengine60 instance, copies this object's temp path and XSLT engine choice into it where
 * needed, runs one engine call, and records the engine's error code in GetError, or -99 if the
 * call threw. String ("Stream") variants write the input to a GUID-named temp file, run the file
 * variant, read the result back and delete the temp files. Field editing and record reading work
 * on mnemonic text: records are blocks of lines separated by blank lines. The object-typed stream
 * helpers let COM callers hold a StreamReader or StreamWriter without seeing its type.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using mengine60;

namespace MARCEngine5
{
	[System.Runtime.InteropServices.Guid("D4F347E9-AEFB-461f-AAC8-04315C79327A")]
	[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
	[System.Runtime.InteropServices.ComSourceInterfaces(typeof(MARC21_Events))]
	public class MARC21 : MARC21_Interface
	{
		/// <summary>
		/// Backs GetError: conversions reset it to 0 first, then set -99 if the engine call throws,
		/// or the engine's own error code otherwise.
		/// </summary>
		private int pError;

		/// <summary>
		/// These SET values are the lSet codes passed to ReadMnemonic and ReadMARCXMLStreamtoMARC;
		/// MarcFileEx passes different numbers to ReadMarc, so the two mappings must not be merged.
		/// </summary>
		public const int MARC8_SET = 3;
		public const int DEFAULT_SET = 1;
		public const int UTF8_SET = 2;
		public const int MSXML = 1;
		public const int SAXON = 2;

		public MARC21()
		{
		}

		/// <summary>
		/// Gives the first three components of the executing assembly's version.
		/// </summary>
		public string MarcEngine_Version
		{
			get
			{
				return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
			}
		}

		/// <summary>
		/// Hands paths and code page straight to the engine, with no temp path, error capture or
		/// exception handling, so engine exceptions reach the caller.
		/// </summary>
		public void ConvertFile(string Source, string Dest, int codepage)
		{
			mengine60.mengine60 MarcEngine = new mengine60.mengine60();

			MarcEngine.CharacterConversion(Source, Dest, codepage);
		}
		/// <summary>
		/// Copied into each engine's local_TempPath; GetTempFilePathWithExtension uses the system
		/// temp directory instead.
		/// </summary>
		private string pTempPath = "";
		/// <summary>
		/// Only XML2XML and XML2MARC refresh this, so after any other call it still holds the
		/// previous message.
		/// </summary>
		private string pgXSLTError = "";
		/// <summary>
		/// Defaults to MSXML and is cast to the engine's XSLT_ENGINE on each XSLT-based call, so
		/// any int stored here passes through unchecked.
		/// </summary>
		private int pxslt = MSXML;
		/// <summary>
		/// Choose the XSLT Engine 
		/// 
		/// 1 - Microsoft XML 
		/// 2 - SAXON
		/// </summary>
		/// <returns>Returns the XSLT engine that MARCEngine is using</returns>
		public int Set_XSLT_Engine
		{
			get
			{
				return pxslt;
			}
			set
			{
				pxslt = value;
			}
		}

		private bool pismarc21 = true;

		public bool IsMARC21
		{
			get
			{
				return pismarc21;
			}
			set
			{
				pismarc21 = value;
			}
		}

		public string SetTempPath
		{
			get
			{
				return pTempPath;
			}
			set
			{
				pTempPath = value;
			}
		}
		public string XSLTError
		{
			get
			{
				return pgXSLTError;
			}
			set
			{
				pgXSLTError = value;
			}

		}

		public int GetError
		{
			get
			{
				return pError;
			}
			set
			{
				pError = value;
			}
		}

		public int MarcFile(string sSource, string sDest)
		{
			return MarcFileEx(sSource, sDest, (int)MarcFile_Enums.def);
		}

		/// <summary>
		/// Translates the caller flag into ReadMarc's set code: def 0 → 1, marc8 1 → 5, utf8 2 → 4,
		/// raw 3 → 2, and any other flag → 1, the same as def.
		/// </summary>
		public int MarcFileEx(string sSource, string sDest, int lFlag)
		{
			int rValue = 0;
			int ierrorM;
			int lSet = 1;
			GetError = 0;

			mengine60.mengine60 MarcEngine = new mengine60.mengine60();

			MarcEngine.local_TempPath = SetTempPath;
			try
			{
				switch (lFlag)
				{
					case (int)MarcFile_Enums.def:
						lSet = 1;
						break;
					case (int)MarcFile_Enums.marc8:
						lSet = 5;
						break;
					case (int)MarcFile_Enums.utf8:
						lSet = 4;
						break;
					case (int)MarcFile_Enums.raw:
						lSet = 2;
						break;
					default:
						lSet = 1;
						break;
				}
				// If ReadMarc throws, the catch returns before ierrorM is read, so GetError is set
				// from it only after a normal return.
				rValue = MarcEngine.ReadMarc(ref sSource, ref sDest, out ierrorM, lSet);
			}
			catch
			{
				GetError = -99;
				return -1;
			}

			GetError = ierrorM;
			return rValue;
		}

		///<summary>Import an MMaker File</summary>
		public int MMaker(string sSource, string sDest)
		{
			return MMakerEx(sSource, sDest, (int)MMaker_Enums.def);
		}

		/// <summary>
		/// Maps flags onto the named constants: def 0 → DEFAULT_SET 1, marc8 1 → MARC8_SET 3, utf8
		/// 2 → UTF8_SET 2; unknown flags fall back to DEFAULT_SET.
		/// </summary>
		public int MMakerEx(string sSource, string sDest, int lFlag)
		{
			int rValue = 0;
			int iErrorM;
			int lSet = DEFAULT_SET;
			GetError = 0;

			mengine60.mengine60 MarcEngine = new mengine60.mengine60();

			MarcEngine.local_TempPath = SetTempPath;
			try
			{
				switch (lFlag)
				{
					case (int)MMaker_Enums.def:
						lSet = DEFAULT_SET;
						break;
					case (int)MMaker_Enums.marc8:
						lSet = MARC8_SET;
						break;
					case (int)MMaker_Enums.utf8:
						lSet = UTF8_SET;
						break;
					default:
						lSet = DEFAULT_SET;
						break;
				}

				rValue = MarcEngine.ReadMnemonic(ref sSource, ref sDest, out iErrorM, lSet);
			}
			catch
			{
				GetError = -99;
				return -1;
			}

			GetError = iErrorM;
			return rValue;
		}

		/// <summary>
		/// Same as MARC2MARC21XML with namespaces switched on.
		/// </summary>
		public int XMLFile(string sSource, string sDest)
		{
			return MARC2MARC21XML(sSource, sDest, true);
		}

		public string MARC2MARC21XML_Stream(string sMARC, bool bNamespace, int lFlag = 1)
		{
			int ierrorM;
			GetError = 0;
			string gtmpSource = GetTempFilePathWithExtension(".tmp");
			string gtmpDest = GetTempFilePathWithExtension(".tmp");
			mengine60.mengine60 MarcEngine = new mengine60.mengine60();
			MarcEngine.local_TempPath = SetTempPath;

			StreamWriter w=null;
			// With the utf8 flag (2) the input is written as UTF-8 without a byte order mark;
			// otherwise it is written as UTF-8 only if the engine detects non-ASCII UTF-8 content,
			// and as code page 1252 if not.
			if (lFlag != ((int)MMaker_Enums.utf8)) {
				if (ContainsUnicodeCharacter(sMARC)) {
					w = new StreamWriter(gtmpSource, false, new UTF8Encoding(false));
				} else {
					w = new StreamWriter(gtmpSource, false, Encoding.GetEncoding(1252));
				}
			} else {
				w = new StreamWriter(gtmpSource, false, new UTF8Encoding(false));
			}

			w.Write(sMARC);
			w.Close();

			try
			{
				// ReadMARCXML's return value is ignored here; only ierrorM reaches the caller
				// through GetError, and the output file is always read as UTF-8.
				MarcEngine.ReadMARCXML(ref gtmpSource, ref gtmpDest, bNamespace, out ierrorM);

			}
			catch
			{
				GetError = -99;
				return "";
			}

			StreamReader sr = new StreamReader(gtmpDest, Encoding.UTF8, false);

			string sbFile = sr.ReadToEnd();
			sr.Close();

			// Failures to delete the temp files are swallowed so that cleanup cannot hide a
			// converted result.
			try
			{
				System.IO.File.Delete(gtmpSource);
				System.IO.File.Delete(gtmpDest);
			}
			catch { }

			GetError = ierrorM;

			return sbFile;
		}

		public int MARC2MARC21XML(string sSource, string sDest, bool bNamespace)
		{
			int rValue = 0;
			int ierrorM = 0;
			GetError = 0;
			mengine60.mengine60 MarcEngine = new mengine60.mengine60();
			MarcEngine.local_TempPath = SetTempPath;

			try
			{
				rValue = MarcEngine.ReadMARCXML(ref sSource, ref sDest, bNamespace, out ierrorM);

			}
			catch
			{
				GetError = -99;
				return -1;
			}

			GetError = ierrorM;
			return rValue;
		}


		/// <summary>
		/// Alias for XML2XML.
		/// </summary>
		public int XMLtoXML(string sSource, string sDest, string sXSLTPath)
		{
			return XML2XML(sSource, sDest, sXSLTPath);
		}

		/// <summary>
		/// The XSLT engine and temp path must be set on the engine before ReadXMLtoXML runs;
		/// XSLTError is copied only when that call returns normally.
		/// </summary>
		public int XML2XML(string sSource, string sDest, string sXSLTPath)
		{
			GetError = 0;
			int rValue = 0;
			int iErrorM = 0;
			mengine60.mengine60 MarcEngine = new mengine60.mengine60();


			MarcEngine.Set_XSLT_Engine = (mengine60.mengine60.XSLT_ENGINE)this.pxslt;
			MarcEngine.local_TempPath = SetTempPath;
			try
			{
				rValue = MarcEngine.ReadXMLtoXML(ref sSource, ref sDest, ref sXSLTPath, out iErrorM);
				XSLTError = MarcEngine.XSLTError;


			}
			catch
			{
				GetError = -99;
				return -1;
			}

			GetError = iErrorM;
			return rValue;

		}
		/// <summary>
		/// Turns a MARCXML string into a MARC string; lFlag uses the MMaker_Enums values and is
		/// mapped to a SET constant before the call.
		/// </summary>
		public string ReadMARC21XMLStream(string sXML, string sXSLT, bool bRemote, int lFlag)
		{
			int iErrorM;
			int lSet = DEFAULT_SET;
			GetError = 0;
			string ReturnValue = "";

			mengine60.mengine60 MarcEngine = new mengine60.mengine60();
			MarcEngine.Set_XSLT_Engine = (mengine60.mengine60.XSLT_ENGINE)this.pxslt;

			MarcEngine.local_TempPath = SetTempPath;
			try
			{
				switch (lFlag)
				{
					case (int)MMaker_Enums.def:
						lSet = DEFAULT_SET;
						break;
					case (int)MMaker_Enums.marc8:
						lSet = MARC8_SET;
						break;
					case (int)MMaker_Enums.utf8:
						lSet = UTF8_SET;
						break;
					default:
						lSet = DEFAULT_SET;
						break;
				}
			}
			catch { }

			try
			{
				// Gets the string's 1252 bytes and decodes them as UTF-8, so a string holding
				// UTF-8 bytes one per char becomes real text: "Ã©" (bytes C3 A9) becomes "é".
				byte[] convertme = System.Text.Encoding.GetEncoding(1252).GetBytes(sXML);
				sXML = System.Text.Encoding.UTF8.GetString(convertme);
				ReturnValue = MarcEngine.ReadMARCXMLStreamtoMARC(sXML, sXSLT, bRemote, out iErrorM, lSet);

				// The same re-decoding is applied to the result only for DEFAULT_SET; MARC-8 and
				// UTF-8 output is returned as the engine gave it.
				if (lSet == DEFAULT_SET)
				{
					byte[] ToMarc8 = Encoding.GetEncoding(1252).GetBytes(ReturnValue);

					ReturnValue = Encoding.UTF8.GetString(ToMarc8);
				}

			}
			catch
			{
				GetError = -99;
				return "";
			}

			GetError = iErrorM;

			return ReturnValue;
		}

		/// <summary>
		/// Converts with DEFAULT_SET.
		/// </summary>
		public int MARCXMLtoMARC(string sSource, string sDest, string XSLT)
		{
			return ReadMARC21XML(sSource, sDest, XSLT, DEFAULT_SET);
		}

		/// <summary>
		/// Unlike ReadMARC21XMLStream, lFlag goes to the engine unmapped, so callers must pass a
		/// SET constant value, not an MMaker_Enums value.
		/// </summary>
		public int ReadMARC21XML(string sSource, string sDest, string sXSLT, int lFlag)
		{
			int rValue = 0;
			int iErrorM = 0;
			GetError = 0;
			mengine60.mengine60 MarcEngine = new mengine60.mengine60();
			MarcEngine.local_TempPath = SetTempPath;


			MarcEngine.Set_XSLT_Engine = (mengine60.mengine60.XSLT_ENGINE)this.pxslt;


			try
			{
				rValue = MarcEngine.ReadMARCXMLtoMARC(ref sSource, ref sDest, ref sXSLT, out iErrorM, lFlag);

			}
			catch
			{
				GetError = -99;
				return -1;
			}


			GetError = iErrorM;
			return rValue;
		}

		/// <summary>
		/// Takes two stylesheets, sXSLT and sMARCXSLT, and converts with DEFAULT_SET.
		/// </summary>
		public int XMLtoMARC(string sSource, string sDest, string sXSLT, string sMARCXSLT)
		{
			return XML2MARC(sSource, sDest, sXSLT, sMARCXSLT, DEFAULT_SET);
		}

		/// <summary>
		/// lFlag is passed to ReadXMLtoMARC unmapped; XSLTError is copied only after a normal
		/// return.
		/// </summary>
		public int XML2MARC(string sSource, string sDest, string sXSLT, string sMARCXSLT, int lFlag)
		{
			int rValue = 0;
			int iErrorM = 0;
			GetError = 0;

			mengine60.mengine60 MarcEngine = new mengine60.mengine60();
			MarcEngine.local_TempPath = SetTempPath;
			MarcEngine.Set_XSLT_Engine = (mengine60.mengine60.XSLT_ENGINE)this.pxslt;
			try
			{

				rValue = MarcEngine.ReadXMLtoMARC(ref sSource, ref sDest, ref sXSLT, ref sMARCXSLT, out iErrorM, lFlag);
				XSLTError = MarcEngine.XSLTError;
			}
			catch
			{
				GetError = -99;
				return -1;
			}
			GetError = iErrorM;
			return rValue;
		}

		/// <summary>
		/// Input is always written as code page 1252. Temp files are deleted on the exception path
		/// too, and if the engine produced no output file the result is "".
		/// </summary>
		public string MARC2XML_Stream(string sMARC, string sXSLT)
		{
			int ierrorM;
			GetError = 0;

			string gtmpSource;
			string gtmpDest;

			gtmpSource = GetTempFilePathWithExtension(".tmp");
			gtmpDest = GetTempFilePathWithExtension(".tmp");

			StreamWriter w = new StreamWriter(gtmpSource, false, Encoding.GetEncoding(1252));
			w.Write(sMARC);
			w.Close();

			mengine60.mengine60 MarcEngine = new mengine60.mengine60();
			MarcEngine.local_TempPath = SetTempPath;
			MarcEngine.Set_XSLT_Engine = (mengine60.mengine60.XSLT_ENGINE)this.pxslt;
			try
			{
				MarcEngine.ReadMARCtoXML(ref gtmpSource, ref gtmpDest, ref sXSLT, out ierrorM);
			}
			catch
			{
				GetError = -99;
				try
				{
					System.IO.File.Delete(gtmpSource);
					System.IO.File.Delete(gtmpDest);
				}
				catch { }

				return "";
			}

			GetError = ierrorM;

			string sbFile = "";

			if (System.IO.File.Exists(gtmpDest) == true)
			{
				StreamReader SR = new StreamReader(gtmpDest, Encoding.UTF8, false);
				sbFile = SR.ReadToEnd();
				SR.Close();
			}

			try
			{
				File.Delete(gtmpSource);
				File.Delete(gtmpDest);
			}
			catch { }



			return sbFile;
		}

		public int MARC2XML(string sSource, string sDest, string sXSLT)
		{
			int rValue = 0;
			int iErrorM = 0;
			GetError = 0;

			mengine60.mengine60 MarcEngine = new mengine60.mengine60();
			MarcEngine.local_TempPath = SetTempPath;
			MarcEngine.Set_XSLT_Engine = (mengine60.mengine60.XSLT_ENGINE)this.pxslt;
			try
			{

				rValue = MarcEngine.ReadMARCtoXML(ref sSource, ref sDest, ref sXSLT, out iErrorM);

			}
			catch
			{

				GetError = -99;
				return -1;

			}

			GetError = iErrorM;
			return rValue;
		}
		/// <summary>
		/// Plain passthrough: no temp path and no GetError update.
		/// </summary>
		public int MARCSplit(string sSource, string sDest, int records)
		{
			mengine60.mengine60 MarcEngine = new mengine60.mengine60();

			return MarcEngine.Split_MARCFile(ref sSource, ref sDest, records);
		}
		public void MARCJoin(string sSource, string sDest)
		{
			mengine60.mengine60 MarcEngine = new mengine60.mengine60();

			MarcEngine.Join_MARCFile(ref sSource, ref sDest);
		}
		/// <summary>
		/// Only IsMARC == 1 means MARC input; any other value is passed as false.
		/// </summary>
		public string Export_Tabbed_MARC_Stream(string str, string sArgs, int IsMARC = 1)
		{
			return Delimited_Output_Stream(str, sArgs, IsMARC == 1);
		}

		/// <summary>
		/// Inverts the engine's convention: a 0 result returns 1 for success, and any nonzero
		/// result is stored in GetError and returns 0.
		/// </summary>
		public int Export_Tabbed_MARC(string sSource, string sArgs, string sDest, int IsMARC = 1)
		{
			mengine60.mengine60 MarcEngine = new mengine60.mengine60();
			int r = MarcEngine.Delimited_Output(ref sSource, ref sDest, ref sArgs, IsMARC == 1);



			// GetError is not reset on success, so a value from an earlier call can remain.
			if (r!=0) {
				GetError = r;
			}
			
			if (r == 0) {
				return 1;
			} else {
				return 0;
			}

		}

		public string Delimited_Output_Stream(string str, string sArgs, bool IsMarc)
		{
			mengine60.mengine60 MarcEngine = new mengine60.mengine60();
			return MarcEngine.Delimited_Output_Stream(ref str, ref sArgs, IsMarc);
		}
		/// <summary>
		/// Runs Delete_Field on a temp copy of the string and returns the edited text, or "" when
		/// Delete_Field reports an error.
		/// </summary>
		public string Delete_Field_Stream(string sMARC, string sFields)
		{
			string tempfile = GetTempFilePathWithExtension(".tmp");
			bool isUtf8 = false;

			string rValue;

			// When the engine detects UTF-8, both the record and the field list are converted to
			// code page 1252; characters outside 1252 get the encoder's fallback character. After
			// the edit the result is converted back.
			if (new mengine60.mengine60().RecognizeUTF8(sMARC.ToCharArray()) == 1)
			{
				isUtf8 = true;
				byte[] UTF8string = System.Text.Encoding.UTF8.GetBytes(sMARC);
				byte[] ConvertedString = System.Text.Encoding.Convert(System.Text.Encoding.UTF8, System.Text.Encoding.GetEncoding(1252), UTF8string);
				sMARC = System.Text.Encoding.GetEncoding(1252).GetString(ConvertedString);

				byte[] MarcUTF8string = System.Text.Encoding.UTF8.GetBytes(sFields);
				byte[] ConvertedMarc = System.Text.Encoding.Convert(System.Text.Encoding.UTF8, System.Text.Encoding.GetEncoding(1252), MarcUTF8string);
				sFields = System.Text.Encoding.GetEncoding(1252).GetString(ConvertedMarc);

			}

			StreamWriter w = new StreamWriter(tempfile, false, System.Text.Encoding.GetEncoding(1252));
			w.Write(sMARC);
			w.Close();

			int rc = this.Delete_Field(tempfile, sFields);

			rValue = "";

			// rc >= 0 also reads back a zero result, but -1 (empty or '='-less field list) and -99
			// give "". Add_Field_Stream requires rc > 0.
			if (rc >= 0)
			{
				StreamReader SR = new StreamReader(tempfile, System.Text.Encoding.GetEncoding(1252), false);

				rValue = SR.ReadToEnd();
				SR.Close();


			}

			try
			{
				if (System.IO.File.Exists(tempfile) == true)
				{
					System.IO.File.Delete(tempfile);
				}

			}
			catch { }




			if (isUtf8 == true)
			{
				byte[] sCharArr = System.Text.Encoding.GetEncoding(1252).GetBytes(rValue);

				byte[] ConvertedChars = System.Text.Encoding.Convert(System.Text.Encoding.GetEncoding(1252), System.Text.Encoding.UTF8, sCharArr);

				rValue = System.Text.Encoding.UTF8.GetString(ConvertedChars);
			}

			return rValue;
		}

		/// <summary>
		/// Removes every mnemonic line that starts with one of the tab-separated prefixes in
		/// sFields and returns the number of lines removed. Returns -99 if the file is missing, -1
		/// if sFields is empty or has no '=', and 0 if a binary MARC file fails to convert.
		/// </summary>
		public int Delete_Field(string sSource, string sFields)
		{
			int rValue = 0;

			System.IO.FileInfo FI = new System.IO.FileInfo(sSource);

			if (FI.Exists == false)
			{
				return -99;
			}
			else
			{
				FI = null;
			}

			// The non-short-circuit '|' evaluates both tests, so a null sFields throws instead of
			// returning -1.
			if (sFields.Length == 0 | sFields.IndexOf("=") < 0)
			{
				return -1;
			}

			string pSource = "";
			string gtmpSource = sSource;

			mengine60.mengine60 MarcEngine = new mengine60.mengine60();

			bool bASmarc = false;

			// A file whose first five chars are digits is treated as binary MARC. It is converted
			// to a mnemonic temp file, sSource is re-pointed at that file for the edit, and
			// gtmpSource keeps the original path for the write-back.
			if (IsMARC(sSource) == true)
			{
				bASmarc = true;
			}

			string tmpMarc;

			if (bASmarc == true)
			{
				pSource = GetTempFilePathWithExtension(".tmp");

				int rec = 0;
				if (MarcEngine.ReadMarc(ref sSource, ref pSource, out rec) > 0)
				{
					sSource = pSource;
				}
				else
				{
					File.Delete(pSource);
					return 0;
				}
			}

			tmpMarc = GetTempFilePathWithExtension(".tmp");

			// The loop reads from this copy while it rewrites sSource in place.
			System.IO.File.Copy(sSource, tmpMarc, true);

			// Prefixes match from the line start: "=650\t=500" drops lines beginning "=650" or
			// "=500", and a prefix "=65" would also drop "=651" lines.
			string[] lfields = sFields.Split("\t".ToCharArray());

			string s = "";
			StreamReader SR = new StreamReader(tmpMarc, System.Text.Encoding.GetEncoding(1252));
			StreamWriter SW = new StreamWriter(sSource, false, System.Text.Encoding.GetEncoding(1252));

			while (SR.Peek() > -1)
			{
				s = SR.ReadLine();

				// Blank lines are copied through so record separators survive. The break counts a
				// line once even if several prefixes match it.
				if (s.Trim().Length > 0)
				{
					foreach (string x in lfields)
					{
						if (s.StartsWith(x) == true)
						{
							rValue += 1;
							s = "";
							break;
						}
					}

					if (s.Length > 0)
					{
						SW.WriteLine(s);
					}
				}
				else
				{
					SW.WriteLine(s);
				}

			}

			SR.Close();
			SW.Close();

			// Converts the edited mnemonic back to MARC over the original file, then removes the
			// mnemonic temp file.
			if (bASmarc == true)
			{
				int i = 0;
				MarcEngine.ReadMnemonic(ref sSource, ref gtmpSource, out i);

				try
				{
					File.Delete(pSource);
				}
				catch { }

			}

			try
			{
				System.IO.File.Delete(tmpMarc);
			}
			catch { }

			return rValue;
		}

		/// <summary>
		/// Same encoding round trip as Delete_Field_Stream; the edited text is returned only when
		/// Add_Field reports at least one record.
		/// </summary>
		public string Add_Field_Stream(string sMARC, string sFields)
		{
			bool isUtf8 = false;
			string tempfile = GetTempFilePathWithExtension(".tmp");

			string rValue;
			mengine60.mengine60 MarcEngine = new mengine60.mengine60();

			if (MarcEngine.RecognizeUTF8(sMARC.ToCharArray()) == 1)
			{
				isUtf8 = true;
				byte[] UTF8string = System.Text.Encoding.UTF8.GetBytes(sMARC);
				byte[] ConvertedString = System.Text.Encoding.Convert(System.Text.Encoding.UTF8, System.Text.Encoding.GetEncoding(1252), UTF8string);
				sMARC = System.Text.Encoding.GetEncoding(1252).GetString(ConvertedString);


				byte[] MarcUTF8string = System.Text.Encoding.UTF8.GetBytes(sFields);
				byte[] ConvertedMarc = System.Text.Encoding.Convert(System.Text.Encoding.UTF8, System.Text.Encoding.GetEncoding(1252), MarcUTF8string);
				sFields = System.Text.Encoding.GetEncoding(1252).GetString(ConvertedMarc);

			}

			StreamWriter w = new StreamWriter(tempfile, false, System.Text.Encoding.GetEncoding(1252));
			w.Write(sMARC);
			w.Close();

			int rc = Add_Field(tempfile, sFields);
			rValue = "";

			if (rc > 0)
			{
				StreamReader SR = new StreamReader(tempfile, System.Text.Encoding.GetEncoding(1252), false);
				rValue = SR.ReadToEnd();
				SR.Close();
			}


			try
			{
				if (System.IO.File.Exists(tempfile) == true)
				{
					System.IO.File.Delete(tempfile);
				}

			}
			catch { }



			if (isUtf8 == true)
			{
				byte[] sCharArr = System.Text.Encoding.GetEncoding(1252).GetBytes(rValue);
				byte[] ConvertedChars = System.Text.Encoding.Convert(System.Text.Encoding.GetEncoding(1252), System.Text.Encoding.UTF8, sCharArr);
				rValue = System.Text.Encoding.UTF8.GetString(ConvertedChars);
			}
			return rValue;
		}

		/// <summary>
		/// Inserts the tab-separated mnemonic fields into every record. It returns the number of
		/// records written, not the number of fields added, and uses the same -99, -1 and 0 returns
		/// as Delete_Field.
		/// </summary>
		public int Add_Field(string sSource, string sFields)
		{
			int rValue = 0;

			//check
			System.IO.FileInfo FI = new System.IO.FileInfo(sSource);
			if (FI.Exists == false)
			{
				return -99;
			}

			//check
			if (sFields.Length == 0 | sFields.IndexOf("=") < 0)
			{
				return -1;
			}

			System.Collections.ArrayList tmpParagraph = new System.Collections.ArrayList();

			string pSource = "";
			string gtmpSource = sSource;

			mengine60.mengine60 MarcEngine = new mengine60.mengine60();

			bool bASmarc = false;

			if (IsMARC(sSource) == true)
			{
				bASmarc = true;
			}

			string tmpMarc;

			if (bASmarc == true)
			{
				pSource = GetTempFilePathWithExtension(".tmp");

				int rec = 0;
				if (MarcEngine.ReadMarc(ref sSource, ref pSource, out rec) > 0)
				{
					sSource = pSource;
				}
				else
				{
					File.Delete(pSource);
					return 0;
				}
			}

			tmpMarc = GetTempFilePathWithExtension(".tmp");

			File.Copy(sSource, tmpMarc, true);

			// Sorting keeps fields that share an insertion point in ascending order: after "=300"
			// is inserted before "=650", "=500" is compared against "=300" and moves on.
			string[] lfields = sFields.Split("\t".ToCharArray());

			Array.Sort(lfields);

			string s = "";
			StreamReader SR = new StreamReader(tmpMarc, System.Text.Encoding.GetEncoding(1252));
			StreamWriter SW = new StreamWriter(sSource, false, System.Text.Encoding.GetEncoding(1252));

			while (SR.Peek() > -1)
			{
				s = SR.ReadLine();

				if (s.Trim().Length > 0)
				{
					tmpParagraph.Add(s);
				}

				// A record is flushed at a blank line or at the last line. The '|' evaluates both
				// sides, and tmpParagraph.Count > 0 skips runs of blank lines.
				if (tmpParagraph.Count > 0 && (s.Trim().Length == 0 | SR.Peek() == -1))
				{
					// A fresh copy of the field list is made for each record, so every record
					// receives every field.
					string[] TmpLFields = new string[lfields.Length];

					Array.Copy(lfields, TmpLFields, lfields.Length);

					// Starting at 1 keeps the first line of a record first. Chars 1–3 are compared
					// as tag numbers: for lines "=LDR", "=245", "=650" and a new field "=500", i=2
					// gives 500 < 650, so "=500" goes before "=650" and is blanked.
					for (int i = 1; i < tmpParagraph.Count; i++)
					{
						for (int j = 0; j < TmpLFields.Length; j++)
						{
							if (TmpLFields[j].Trim().Length > 0 && IsNumeric(TmpLFields[j].Substring(1, 3)) && IsNumeric(tmpParagraph[i].ToString().Substring(1, 3)) && Convert.ToInt32(TmpLFields[j].Substring(1, 3)) < Convert.ToInt32(tmpParagraph[i].ToString().Substring(1, 3)))
							{
								tmpParagraph.Insert(i, TmpLFields[j]);
								TmpLFields[j] = "";
							}
						}
					}

					// Fields with non-numeric tags, or tags above every existing line, are
					// appended at the end of the record.
					foreach (string tmpLField in TmpLFields)
					{
						if (tmpLField != "")
						{
							tmpParagraph.Add(tmpLField);
						}
					}

					// Writes the record, then a blank line, so the output keeps the blank-line
					// record separation.
					String x = string.Join(System.Environment.NewLine, tmpParagraph.ToArray(typeof(string)) as string[]);

					SW.WriteLine(x);

					rValue += 1;
					SW.WriteLine("");

					tmpParagraph.Clear();

				}
			}
			SR.Close();
			SW.Close();

			// Here sSource is the mnemonic temp file. It is converted back into the original path
			// and then deleted.
			if (bASmarc == true)
			{
				int i = 0;

				MarcEngine.ReadMnemonic(ref sSource, ref gtmpSource, out i);

				try
				{
					File.Delete(sSource);
				}
				catch { }



			}

			try
			{
				System.IO.File.Delete(tmpMarc);
			}
			catch { }

			return rValue;
		}

		/// <summary>
		/// FormC normalization composes the engine's output, for example "e" followed by U+0301
		/// becomes the single character "é".
		/// </summary>
		public string UnEscapeEntities(string sString) {
			return new mengine60.mengine60().CatchEntities(sString,2,false).Normalize(System.Text.NormalizationForm.FormC);
		}  
		/// <summary>
		/// Empty strings are not numeric. char.IsNumber accepts any Unicode number character, not
		/// only '0'–'9'.
		/// </summary>
		private bool IsNumeric(string s)
		{
			if (s.Length == 0) { return false; }
			for (int i = 0; i < s.Length; i ++) {
				if (!char.IsNumber(s[i])) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// dCodePage is the source and fCodePage the target. The enum values marc8 (1) and utf8 (2)
		/// stand for code page 1252 and UTF-8; any other value is used as a real code page number.
		/// </summary>
		public string ChangeStringEncoding(string sString, int dCodePage, int fCodePage)
		{
			// With a marc8 source, the string's 1252 bytes are converted to the target encoding
			// and decoded with it.
			if (dCodePage == (int)MarcFile_Enums.marc8)
			{
				//From
				if (fCodePage == (int)MarcFile_Enums.utf8)
				{
					//To UTF-8
					byte[] convertme = Encoding.GetEncoding(1252).GetBytes(sString);

					byte[] ConvertedChars = Encoding.Convert(Encoding.GetEncoding(1252), Encoding.UTF8, convertme);

					return Encoding.UTF8.GetString(ConvertedChars);
				}
				else
				{
					//From MARC-8 To respected Encoding
					byte[] convertme = Encoding.GetEncoding(1252).GetBytes(sString);
					byte[] ConvertedChars = Encoding.Convert(Encoding.GetEncoding(1252), Encoding.GetEncoding(fCodePage), convertme);
					return Encoding.GetEncoding(fCodePage).GetString(ConvertedChars);
				}
			}
			else if (dCodePage == (int)MarcFile_Enums.utf8)
			{
				// With a utf8 source, the UTF-8 bytes are converted to 1252 for a marc8 target, or
				// to code page fCodePage otherwise.
				if (fCodePage == (int)MarcFile_Enums.marc8)
				{
					//##Converting a Unicode string To a byte array

					byte[] convertme = Encoding.UTF8.GetBytes(sString);

					//##Converting an entire byte array

					byte[] ConvertedChars = Encoding.Convert(Encoding.UTF8, Encoding.GetEncoding(1252), convertme);


					return Encoding.GetEncoding(1252).GetString(ConvertedChars);
				}
				else
				{
					byte[] convertme = Encoding.UTF8.GetBytes(sString);
					byte[] ConvertedChars = Encoding.Convert(Encoding.UTF8, Encoding.GetEncoding(fCodePage), convertme);
					return Encoding.GetEncoding(fCodePage).GetString(ConvertedChars);

				}
			}
			else
			{
				// Both numbers are used as code pages: ChangeStringEncoding(s, 1252, 65001)
				// converts 1252 bytes to UTF-8.
				byte[] convertme = Encoding.GetEncoding(dCodePage).GetBytes(sString);
				byte[] ConvertedChars = Encoding.Convert(Encoding.GetEncoding(dCodePage), Encoding.GetEncoding(fCodePage), convertme);
				return Encoding.GetEncoding(fCodePage).GetString(ConvertedChars);

			}
		}

		/// <summary>
		/// Converts a binary MARC string to mnemonic text. lFlag chooses only how the input is
		/// written: DEFAULT_SET auto-detects, UTF8_SET forces UTF-8 without a byte order mark, and
		/// other values use 1252.
		/// </summary>
		public string MARC2Stream(string sMARC, int lFlag = 1)
		{
			mengine60.mengine60 MarcEngine = new mengine60.mengine60();
			string gtmpSource = GetTempFilePathWithExtension(".tmp");
			string gtmpDest = GetTempFilePathWithExtension(".tmp");

			StreamWriter w = null;
			if (lFlag == DEFAULT_SET)
			{
				if (ContainsUnicodeCharacter(sMARC))
				{
					w = new StreamWriter(gtmpSource, false, new UTF8Encoding(false));
				}
				else
				{
					w = new StreamWriter(gtmpSource, false, Encoding.GetEncoding(1252));
				}
			}
			else if (lFlag == UTF8_SET)
			{
				w = new StreamWriter(gtmpSource, false, new UTF8Encoding(false));
			}
			else
			{
				w = new StreamWriter(gtmpSource, false, Encoding.GetEncoding(1252));
			}

			w.Write(sMARC);
			w.Close();

			int ierrorM = 0;
			// The three-argument ReadMarc is used, so no set code is passed. Output is read as
			// UTF-8 only when rc > 0; otherwise the result is "".
			int rc = MarcEngine.ReadMarc(ref gtmpSource, ref gtmpDest, out ierrorM);

			string sbFile = "";

			if (rc > 0)
			{
				StreamReader SR = new StreamReader(gtmpDest, Encoding.UTF8, false);
				sbFile = SR.ReadToEnd();
				SR.Close();
			}

			try
			{
				File.Delete(gtmpSource);
				File.Delete(gtmpDest);
			}
			catch { }

			return sbFile;
		}

		/// <summary>
		/// True only when RecognizeUTF8 returns exactly 1.
		/// </summary>
		public bool ContainsUnicodeCharacter(string input)
		{
			if (new mengine60.mengine60().RecognizeUTF8(input.ToCharArray(), false) == 1)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Converts mnemonic text to a MARC string. The input is always written as UTF-8, and the
		/// output is decoded as UTF-8 for UTF8_SET and as 1252 for any other flag.
		/// </summary>
		public string Mnemonic2Stream(string sMnemonic, int lFlag = 1)
		{
			mengine60.mengine60 MarcEngine = new mengine60.mengine60();
			string gtmpSource = GetTempFilePathWithExtension(".tmp");
			string gtmpDest = GetTempFilePathWithExtension(".tmp");

			// Encoding.UTF8 makes StreamWriter write a byte order mark, unlike the
			// UTF8Encoding(false) writers elsewhere.
			StreamWriter w = new StreamWriter(gtmpSource, false, Encoding.UTF8);
			w.Write(sMnemonic);
			w.Close();

			int ierrorM = 0;
			int rc = MarcEngine.ReadMnemonic(ref gtmpSource, ref gtmpDest, out ierrorM);

			string sbFile = "";

			if (rc > 0)
			{
				StreamReader SR = null;
				if (lFlag != UTF8_SET)
				{
					SR = new StreamReader(gtmpDest, Encoding.GetEncoding(1252));
				}
				else
				{
					SR = new StreamReader(gtmpDest, new UTF8Encoding(false));
				}
				sbFile = SR.ReadToEnd();
				SR.Close();
			}

			try
			{
				File.Delete(gtmpSource);
				File.Delete(gtmpDest);
			}
			catch { }

			return sbFile;
		}
		
		/// <summary>
		/// Flag values of MarcFileEx; ChangeStringEncoding also reuses marc8 and utf8 as code page
		/// markers.
		/// </summary>
		public enum MarcFile_Enums
		{
			def = 0,
			marc8 = 1,
			utf8 = 2,
			raw = 3
		}
		/// <summary>
		/// Flag values of MMakerEx, ReadMARC21XMLStream and MARC2MARC21XML_Stream.
		/// </summary>
		public enum MMaker_Enums
		{
			def = 0,
			marc8 = 1,
			utf8 = 2

		}
		
		/// <summary>
		/// True when the first five chars are digits; a string shorter than five chars throws
		/// IndexOutOfRangeException.
		/// </summary>
		private bool IsMARCString(string sSource)
		{

			for (int i = 0; i < 5; i ++) {
				if (char.IsNumber(sSource[i])) {
				} else {
					return false;
				}
			}


			return true;

		}

		/// <summary>
		/// Reads up to 1024 chars as 1252 and tests the first five for digits. In a file shorter
		/// than five chars the unread slots stay '\0', so the result is false. FileMode.Open throws
		/// on a missing file, which is why callers check existence first.
		/// </summary>
		private bool IsMARC(string sSource)
		{
			char[] tmpArray = new char[1024];
			FileStream FS = new FileStream(sSource, FileMode.Open);

			StreamReader SR = new StreamReader(FS, System.Text.Encoding.GetEncoding(1252));
			SR.Read(tmpArray, 0, 1024);
			SR.Close();
			FS.Close();
			for (int i = 0; i < 5; i ++) {
				if (char.IsNumber(tmpArray[i])) {
				} else {
					return false;
				}

			}

			return true;
		}

		/// <summary>
		/// Code page 0 or 1 becomes 1252 and 2 becomes 65001 (UTF-8); other values are used as
		/// given. Returns null for a missing file or an unknown code page.
		/// </summary>
		public object OpenReadStream(string sPath, int codepage = 65001)
		{
			if (codepage == 0)
			{
				codepage = 1252;
			}
			else if (codepage == 1)
			{
				codepage = 1252;
			}
			else if (codepage == 2)
			{
				codepage = 65001;
			}
			if (System.IO.File.Exists(sPath) == false)
			{
				return null;
			}

			try
			{
				return new StreamReader(sPath, Encoding.GetEncoding(codepage), false);

			}
			catch
			{
				return null;
			}

		}

		/// <summary>
		/// On failure it returns the exception text instead of throwing, so callers cannot tell an
		/// error from content.
		/// </summary>
		public string ReadAll(object StreamObject)
		{

			try
			{
				return ((StreamReader)StreamObject).ReadToEnd();
			}
			catch (Exception ex)
			{
				return ex.ToString();
			}

		}

		/// <summary>
		/// Returns null both at end of stream and when the object is not a readable StreamReader.
		/// </summary>
		public string ReadLine(object StreamObject)
		{
			try
			{
				return ((StreamReader)StreamObject).ReadLine();

			}
			catch
			{
				return null;
			}

		}

		/// <summary>
		/// Returns false when the object is not a StreamReader or closing throws.
		/// </summary>
		public bool CloseReadStream(object StreamObject)
		{
			try
			{
				((StreamReader)StreamObject).Close();
				return true;
			}
			catch
			{
				return false;
			}
		}

		public bool CloseWriteStream(object StreamObject)
		{
			try
			{
				((StreamWriter)StreamObject).Close();
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Data may stay buffered until CloseWriteStream.
		/// </summary>
		public bool Write(object StreamObject, string data)
		{

			try
			{
				((StreamWriter)StreamObject).Write(data);
				return true;
			}
			catch
			{
				return false;
			}


		}


		/// <summary>
		/// The code page is used directly, without OpenReadStream's 0/1/2 mapping; a failure
		/// returns null.
		/// </summary>
		public object OpenStreamWriter(string path, bool append = false, int codepage = 65001)
		{

			try
			{
				return new System.IO.StreamWriter(path, append, Encoding.GetEncoding(codepage));

			}
			catch
			{
				return null;
			}


		}


		/// <summary>
		/// -2 marks a failure, apart from -1 for end of stream.
		/// </summary>
		public int Peek(object StreamObject)
		{
			try
			{
				return ((StreamReader)StreamObject).Peek();
			}
			catch
			{
				return -2;
			}
		}
		/// <summary>
		/// Skips leading blank lines, gathers non-blank lines with newlines, and stops at the first
		/// blank line after data. At end of stream it returns what it has, or "" if nothing was
		/// read.
		/// </summary>
		public string ReadNextMnemonicRecord(object StreamObject)
		{
			string tmpStr = "";
			string Ret = "";

			while (((StreamReader)StreamObject).Peek() > -1)
			{
				tmpStr = ((StreamReader)StreamObject).ReadLine();
				if (tmpStr.Trim().Length > 0)
				{
					//found data
					Ret += tmpStr + System.Environment.NewLine;

				}
				else if (Ret.Trim().Length > 0)
				{
					return Ret;

				}

			}

			return Ret;

		}

		/// <summary>
		/// Reads one char at a time until the MARC record terminator U+001D and returns the record
		/// including the terminator. Characters after the last terminator are consumed and "" is
		/// returned.
		/// </summary>
		public string ReadNextMARCRecord(object StreamObject)
		{
			string tmpStr = "";
			int num = -1;
			System.Text.StringBuilder buffer = new System.Text.StringBuilder();
			int endOfRecordIndex = 0;
			char[] cbuf = new char[1024];

			while (((StreamReader)StreamObject).Peek() > -1)
			{
				// Read a character and store it
				num = ((StreamReader)StreamObject).Read(cbuf, 0, 1);
				buffer.Append(cbuf, 0, num);

				// Check our buffer for an end of record separator
				endOfRecordIndex = cbuf[0] == '\u001d' ? buffer.Length - 1 : -1;

				// This loop runs at most once: it returns on the first terminator, and the buffer
				// is local, so nothing carries over between calls.
				while (endOfRecordIndex > -1)
				{
					// Extract the record
					tmpStr = buffer.ToString().Substring(0, endOfRecordIndex + 1);

					// Remove the record from our accumulated buffer
					buffer.Remove(0, tmpStr.Length);

					//return our record
					return tmpStr;
				}
			}

			return "";
		}

		/// <summary>
		/// A new GUID name in the system temp directory keeps concurrent conversions from sharing
		/// files.
		/// </summary>
		private string GetTempFilePathWithExtension(string extension)
		{
			string path = System.IO.Path.GetTempPath();
			string fileName = System.Guid.NewGuid().ToString() + extension;
			return System.IO.Path.Combine(path, fileName);

		}
		
	}
}
