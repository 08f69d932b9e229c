using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace mengine60
{
	public class mengine60
	{
		public enum XSLT_ENGINE
		{
			MSXML = 1,
			SAXON = 2
		}

		public string local_TempPath = "";
		public XSLT_ENGINE Set_XSLT_Engine = XSLT_ENGINE.MSXML;
		public string XSLTError = "";

		public void CharacterConversion(string sSource, string sDest, int codepage)
		{
			throw new NotSupportedException();
		}

		public int ReadMarc(ref string sSource, ref string sDest, out int iError, int lSet = 1)
		{
			throw new NotSupportedException();
		}

		public int ReadMnemonic(ref string sSource, ref string sDest, out int iError, int lSet = 1)
		{
			throw new NotSupportedException();
		}

		public int ReadMARCXML(ref string sSource, ref string sDest, bool bNamespace, out int iError)
		{
			throw new NotSupportedException();
		}

		public int ReadXMLtoXML(ref string sSource, ref string sDest, ref string sXSLT, out int iError)
		{
			throw new NotSupportedException();
		}

		public int ReadMARCXMLtoMARC(ref string sSource, ref string sDest, ref string sXSLT, out int iError, int lSet)
		{
			throw new NotSupportedException();
		}

		public string ReadMARCXMLStreamtoMARC(string sXML, string sXSLT, bool bRemote, out int iError, int lSet)
		{
			throw new NotSupportedException();
		}

		public int ReadXMLtoMARC(ref string sSource, ref string sDest, ref string sXSLT, ref string sMARCXSLT, out int iError, int lSet)
		{
			throw new NotSupportedException();
		}

		public int ReadMARCtoXML(ref string sSource, ref string sDest, ref string sXSLT, out int iError)
		{
			throw new NotSupportedException();
		}

		public int Split_MARCFile(ref string sSource, ref string sDest, int records)
		{
			throw new NotSupportedException();
		}

		public void Join_MARCFile(ref string sSource, ref string sDest)
		{
			throw new NotSupportedException();
		}

		public int Delimited_Output(ref string sSource, ref string sDest, ref string sArgs, bool IsMarc)
		{
			throw new NotSupportedException();
		}

		public string Delimited_Output_Stream(ref string sSource, ref string sArgs, bool IsMarc)
		{
			throw new NotSupportedException();
		}

		public int RecognizeUTF8(char[] chars, bool bBytes = true)
		{
			throw new NotSupportedException();
		}

		public string CatchEntities(string sString, int lSet, bool bMnemonics)
		{
			throw new NotSupportedException();
		}
	}
}
