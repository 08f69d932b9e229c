/*
 * Declares the COM face of the MARC engine: a dual interface, callable by name through IDispatch
 * or bound early through its vtable, and an empty dispatch interface for events. Many members come
 * in pairs, a file form that takes source and destination paths and returns an int, and a _Stream
 * form that takes and returns the data as strings. The example program and the tests reach MARC21
 * only through these names, setting properties such as SetTempPath or Set_XSLT_Engine first and
 * reading GetError after a call.
 */
using System.Runtime.InteropServices;

namespace MARCEngine5
{
	/// <summary>
	/// The GUID is the interface's COM identity, so registered clients no longer find it if it
	/// changes.
	/// </summary>
	[Guid("6A1E0C52-3B8F-4D27-9E61-0F4C2B7D8A93")]
	[InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface MARC21_Interface
	{
		string MarcEngine_Version { get; }
		int Set_XSLT_Engine { get; set; }
		bool IsMARC21 { get; set; }
		string SetTempPath { get; set; }
		string XSLTError { get; set; }
		/// <summary>
		/// The tests read it after a call: -99 for a missing source file, -1 for an empty export
		/// field list, otherwise the number of malformed records skipped.
		/// </summary>
		int GetError { get; set; }
		void ConvertFile(string Source, string Dest, int codepage);
		int MarcFile(string sSource, string sDest);
		int MarcFileEx(string sSource, string sDest, int lFlag);
		int MMaker(string sSource, string sDest);
		int MMakerEx(string sSource, string sDest, int lFlag);
		int XMLFile(string sSource, string sDest);
		string MARC2MARC21XML_Stream(string sMARC, bool bNamespace, int lFlag = 1);
		int MARC2MARC21XML(string sSource, string sDest, bool bNamespace);
		int XMLtoXML(string sSource, string sDest, string sXSLTPath);
		int XML2XML(string sSource, string sDest, string sXSLTPath);
		string ReadMARC21XMLStream(string sXML, string sXSLT, bool bRemote, int lFlag);
		int MARCXMLtoMARC(string sSource, string sDest, string XSLT);
		int ReadMARC21XML(string sSource, string sDest, string sXSLT, int lFlag);
		int XMLtoMARC(string sSource, string sDest, string sXSLT, string sMARCXSLT);
		int XML2MARC(string sSource, string sDest, string sXSLT, string sMARCXSLT, int lFlag);
		string MARC2XML_Stream(string sMARC, string sXSLT);
		int MARC2XML(string sSource, string sDest, string sXSLT);
		int MARCSplit(string sSource, string sDest, int records);
		void MARCJoin(string sSource, string sDest);
		string Export_Tabbed_MARC_Stream(string str, string sArgs, int IsMARC = 1);
		int Export_Tabbed_MARC(string sSource, string sArgs, string sDest, int IsMARC = 1);
		string Delimited_Output_Stream(string str, string sArgs, bool IsMarc);
		string Delete_Field_Stream(string sMARC, string sFields);
		int Delete_Field(string sSource, string sFields);
		string Add_Field_Stream(string sMARC, string sFields);
		int Add_Field(string sSource, string sFields);
		string UnEscapeEntities(string sString);
		string ChangeStringEncoding(string sString, int dCodePage, int fCodePage);
		string MARC2Stream(string sMARC, int lFlag = 1);
		bool ContainsUnicodeCharacter(string input);
		string Mnemonic2Stream(string sMnemonic, int lFlag = 1);
		object OpenReadStream(string sPath, int codepage = 65001);
		string ReadAll(object StreamObject);
		string ReadLine(object StreamObject);
		bool CloseReadStream(object StreamObject);
		bool CloseWriteStream(object StreamObject);
		bool Write(object StreamObject, string data);
		object OpenStreamWriter(string path, bool append = false, int codepage = 65001);
		int Peek(object StreamObject);
		string ReadNextMnemonicRecord(object StreamObject);
		string ReadNextMARCRecord(object StreamObject);
	}

	[Guid("B3C9E7A4-51D2-4F08-8A6B-2E97D41C5F60")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface MARC21_Events
	{
	}
}
