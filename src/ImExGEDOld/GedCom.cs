/*
 * Bridges managed code to the native GEDCOM import/export library ImExGED.dll through P/Invoke
 * entry points and COM-style callback interfaces. The constructor releases any copy of the module
 * already loaded in the process, loads it again and runs the library's global initialization, with
 * a shared Log as its failure sink. For imports, the caller's IImportGedCom is wrapped in an
 * adapter that the native code calls back with UTF-8 buffers; exceptions thrown by the handler are
 * held and rethrown once the native call returns. Export returns an adapter that forwards the
 * caller's records to a native exporter and writes its output bytes to a Stream. Cleanup runs the
 * native global cleanup at most once and is also called from the finalizer.
 */
using System;
using System.Data;
using System.Runtime.InteropServices;
using System.Configuration;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Text;

namespace ImExGEDOld
{
	#region Exceptions

	/// <summary>
	/// Thrown for null arguments, failed library initialization and fatal native status codes; the
	/// fatal-status messages embed the Log's recorded failure text.
	/// </summary>
	public class GedComException : Exception
	{
		public GedComException(string message)
			: base(message)
		{
		}
	}
	#endregion

	#region GedCom class

	/// <summary>
	/// This class serves as the interface between managed code and 
	/// ImExGED.dll.	It is responsible for 
	/// delegating the importing of a GEDCOM and the exporting of a GEDCOM.
	/// </summary>
	public class GedCom
	{
		#region InterOp Interfaces

		/// <summary>
		/// Implemented by Log and passed to the native init call as its log sink; for these
		/// IUnknown interfaces the declaration order fixes the vtable slots, so members must not be
		/// reordered.
		/// </summary>
		[Guid("DF9A2CC9-C036-4109-B138-063A4F5C5CD0"), 
		InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface ILogInterOp
		{
			/// <summary>
			/// PreserveSig passes the native call through as declared instead of mapping the return
			/// to an HRESULT and exceptions.
			/// </summary>
			[PreserveSig]
			void Write (LogTypeInterOp type, [In, MarshalAs(UnmanagedType.LPStr)] String message);
		}

		/// <summary>
		/// Implemented by ImportGedComInterOp; the native import entry points call back through it
		/// with each record found.
		/// </summary>
		[Guid("B396CDCF-B126-4d8f-B8F4-6146C235CBE6"),
		InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface IImportGedComInterOp
		{
			/// <summary>
			/// SizeParamIndex is zero-based: 4 names bytesData, so the marshaller builds data with
			/// exactly bytesData elements.
			/// </summary>
			[PreserveSig]
			 [return:MarshalAs(UnmanagedType.I4)]
			StatusInterOp OnPersona ([In] int idPersona, [MarshalAs(UnmanagedType.LPStr)] String pszGedID,
				int fFlags, [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex=4)] byte[] data, int bytesData);

			/// <summary>
			/// Here index 5 is bytesData, counting idPersona, the type, the role, the attributes
			/// and data before it.
			/// </summary>
			[PreserveSig]
			 [return:MarshalAs(UnmanagedType.I4)]
			StatusInterOp OnRelationship ([In] int idPersona, [MarshalAs(UnmanagedType.LPStr)] String sRelationshipType,
				int idPersonaRole, int fRelationshipAttributes,
				[In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex=5)] byte[] data, int bytesData, [MarshalAs(UnmanagedType.LPStr)] String pszGedID);

			[PreserveSig]
			 [return:MarshalAs(UnmanagedType.I4)]
			StatusInterOp OnData([In] int idPersona, [MarshalAs(UnmanagedType.LPStr)] String pszGedID,
				[MarshalAs(UnmanagedType.LPStr)] String pszType, int fFlags,
				[In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex=5)] byte[] data, int bytesData);

			[PreserveSig]
			 [return:MarshalAs(UnmanagedType.I4)]
			StatusInterOp OnObject(
				[MarshalAs(UnmanagedType.LPStr)] String pszGUID, [MarshalAs(UnmanagedType.LPStr)] String pszName,
				[In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex=3)] byte[] data, int bytesData,
				[MarshalAs(UnmanagedType.LPStr)] String pszType,
				[MarshalAs(UnmanagedType.LPStr)] String pszSubType, [MarshalAs(UnmanagedType.LPStr)] String pszMetaDataXML);

			[PreserveSig]
			 [return:MarshalAs(UnmanagedType.I4)]
			StatusInterOp OnObjectReference([MarshalAs(UnmanagedType.LPStr)] String pszGUID, [In] int idPersona);

			[PreserveSig]
			 [return:MarshalAs(UnmanagedType.I4)]
			StatusInterOp Status(int unPercentComplete, int unErrors, [MarshalAs(UnmanagedType.LPStr)] String pszMessage);

			/// <summary>
			/// Returns a plain int rather than a status; the adapter passes on the handler's value,
			/// or 0 if the handler throws.
			/// </summary>
			[PreserveSig]
			 [return:MarshalAs(UnmanagedType.I4)]
			int AllocateIDs([MarshalAs(UnmanagedType.LPStr)] String pszType, int unCountAssignID);
		}

		/// <summary>
		/// Implemented by ExportGedComInterOp, so the native exporter writes its output through
		/// WriteBytes.
		/// </summary>
		[Guid("B3CAAFF0-4C59-4de7-9962-609FDF32A216"),
		InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface IOutputStreamInterOp
		{
			[PreserveSig]
			 [return:MarshalAs(UnmanagedType.I4)]
			int WriteBytes([In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex=1)] byte[] data, int bytes);
		}
		
		/// <summary>
		/// ComImport: implemented on the native side and received from AA_ExportGedCom's out
		/// parameter; managed code only calls into it.
		/// </summary>
		[ComImport, Guid("B15363D0-7181-4d94-ACDD-D9B14BA9CA3F"),
		InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface IExportGedComInterOp
		{
			[PreserveSig]
			[return:MarshalAs(UnmanagedType.I4)]
			StatusInterOp OnPersona (int idPersona, [MarshalAs(UnmanagedType.LPStr)] String pszGedID,
				int fFlags, [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex=4)] byte[] data, int bytesData);

			[PreserveSig]
			[return:MarshalAs(UnmanagedType.I4)]
			StatusInterOp OnRelationship (int idPersona, [MarshalAs(UnmanagedType.LPStr)] String sRelationshipType,
				int idPersonaRole, int fRelationshipAttributes,
				[In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex=5)] byte[] data, int bytesData, [MarshalAs(UnmanagedType.LPStr)] String pszGedID);

			[PreserveSig]
			[return:MarshalAs(UnmanagedType.I4)]
			StatusInterOp OnData(int idPersona, [MarshalAs(UnmanagedType.LPStr)] String pszGedID,
				[MarshalAs(UnmanagedType.LPStr)] String pszType, int fFlags,
				[In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex=5)] byte[] data, int bytesData);

			[PreserveSig]
			[return:MarshalAs(UnmanagedType.I4)]
			StatusInterOp OnObject(
				[MarshalAs(UnmanagedType.LPStr)] String pszGUID, [MarshalAs(UnmanagedType.LPStr)] String pszName,
				[In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex=3)] byte[] data, int bytesData,
				[MarshalAs(UnmanagedType.LPStr)] String pszType,
				[MarshalAs(UnmanagedType.LPStr)] String pszSubType, [MarshalAs(UnmanagedType.LPStr)] String pszMetaDataXML);

			[PreserveSig]
			[return:MarshalAs(UnmanagedType.I4)]
			StatusInterOp OnObjectReference([MarshalAs(UnmanagedType.LPStr)] String pszGUID, int idPersona);

			[PreserveSig]
			[return:MarshalAs(UnmanagedType.I4)]
			StatusInterOp OnCompletion();

			[PreserveSig]
			[return:MarshalAs(UnmanagedType.I4)]
			StatusInterOp Close();
		}
		#endregion

		#region InterOp helper classes
		/// <summary>
		/// Keeps only the most severe Failure or Fatal message reported by the native library, so
		/// error texts built after a failed call can quote it.
		/// </summary>
		class Log : ILogInterOp
		{
			/// <summary>
			/// Lower enum values are more severe; None means nothing has been recorded yet.
			/// </summary>
			LogTypeInterOp m_worstType;
			String m_message;

			public Log ()
			{
				Reset();
			}

			public void Write (LogTypeInterOp type, String message)
			{
				// Example: Failure arrives first and is stored (2); a later Fatal (1 < 2) replaces
				// it; a further Failure (2 < 1 false) is ignored. Warnings and lesser types are
				// never stored.
				if (m_worstType == LogTypeInterOp.None || type < m_worstType)
				{
					if ((LogTypeInterOp.Failure == type) || (LogTypeInterOp.Fatal == type))
					{
						m_worstType = type;
						m_message = message;
					}
				}
			}

			public void Reset()
			{
				m_worstType = LogTypeInterOp.None;
				m_message = null;
			}

			public String Message
			{
				// Gives a fallback text so the formatted exception messages always have something
				// to show.
				get {return m_message == null ? "Unknown cause" : m_message;}
			}

		}

		/// <summary>
		/// Adapts the caller's IImportGedCom to the native callback interface: decodes UTF-8
		/// buffers to XML strings and maps the handler's true/false to Success/Cancel.
		/// </summary>
		class ImportGedComInterOp : IImportGedComInterOp
		{
			IImportGedCom m_import;
			/// <summary>
			/// Holds the last exception a handler threw, so it can be rethrown after the native
			/// call returns instead of unwinding through native frames.
			/// </summary>
			System.Exception m_exception;

			public ImportGedComInterOp (IImportGedCom import)
			{
				m_import = import;
				m_exception = null;
			}

			public StatusInterOp OnPersona (int idPersona, String gedID, int fAttributes, byte[] data, int bytes)
			{
				try
				{
					String xml = "";
					// With zero bytes the handler receives an empty string, not null; otherwise
					// the whole marshalled array, sized from bytes, is decoded.
					if (bytes > 0)
					{
						xml = new String (System.Text.Encoding.UTF8.GetChars(data));
					}

					return m_import.OnPersona (idPersona, fAttributes, xml, gedID) ? StatusInterOp.Success : StatusInterOp.Cancel;
				}
				catch (System.Exception e)
				{
					// The native side receives Failure; ImportGedCom or ImportFile later finds
					// this exception and rethrows it.
					m_exception = e;
					return StatusInterOp.Failure;
				}
			}

			public StatusInterOp OnRelationship (int idPersona, String sRelationshipType,
				int idPersonaRole, int fRelationshipAttributes,
				byte[] data, int bytes, String pszGedID)
			{
				try
				{
					String xml = "";
					if (bytes > 0)
					{
						xml = new String(System.Text.Encoding.UTF8.GetChars(data));
					}
					return m_import.OnRelationship (idPersona, sRelationshipType,
						idPersonaRole, fRelationshipAttributes, xml, pszGedID) ? StatusInterOp.Success : StatusInterOp.Cancel;

				}
				catch (System.Exception e)
				{
					m_exception = e;
					return StatusInterOp.Failure;
				}
			}

			public StatusInterOp OnData(int idPersona, String gedID, String sType, int fFlags, byte[] data, int bytes)
			{
				try
				{
					String xml = "";
					if (bytes > 0)
					{
						xml = new String(System.Text.Encoding.UTF8.GetChars(data));
					}
					return m_import.OnData(idPersona, sType, xml, gedID) ? StatusInterOp.Success : StatusInterOp.Cancel;

				}
				catch (System.Exception e)
				{
					m_exception = e;
					return StatusInterOp.Failure;
				}
			}


			public StatusInterOp OnObject(
				String pszGUID, String pszName, byte[] data, int bytesData,
				String pszType, String pszSubType, String pszMetaDataXML)
			{
				try
				{
					// Object content is passed on as raw bytes, with no UTF-8 decoding.
					return m_import.OnObject(pszGUID, pszName, data, pszType, pszSubType, pszMetaDataXML) ? StatusInterOp.Success : StatusInterOp.Cancel;
				}
				catch (System.Exception e)
				{
					m_exception = e;
					return StatusInterOp.Failure;
				}
			}

			public StatusInterOp OnObjectReference(String pszGUID, int idPersona)
			{
				try
				{
					return m_import.OnObjectReference(pszGUID, idPersona) ? StatusInterOp.Success : StatusInterOp.Cancel;

				}
				catch(System.Exception e)
				{
					m_exception = e;
					return StatusInterOp.Failure;
				}
			}

			public StatusInterOp Status(int unPercentComplete, int unErrors, String message)
			{
				try
				{
					// Only the percentage reaches the handler; the error count and message are
					// dropped.
					return m_import.OnProgress(unPercentComplete) ? StatusInterOp.Success : StatusInterOp.Cancel;
				}
				catch (System.Exception e)
				{
					m_exception = e;
					return StatusInterOp.Failure;
				}
			}

			public int AllocateIDs(String sType, int unCountAssignID)
			{
				try
				{
					return m_import.GenerateIDs(sType, unCountAssignID);
				}
				catch (System.Exception e)
				{
					m_exception = e;
					// A throwing ID generator reports 0 IDs to the native caller.
					return 0;
				}
			}

			public Exception Exception
			{
				get {return m_exception;}
			}
		}

		/// <summary>
		/// Acts as the caller's IExportGedCom and, for the native side, as the output stream;
		/// m_export must be set through Export before any record call.
		/// </summary>
		class ExportGedComInterOp : IExportGedCom, IOutputStreamInterOp
		{
			Stream m_stream;
			Log m_log;
			/// <summary>
			/// Left null by the constructor and filled in by ExportGedCom after the native exporter
			/// is created.
			/// </summary>
			IExportGedComInterOp m_export;
			Exception m_exception;

			public ExportGedComInterOp (Stream stream, Log log)
			{
				m_stream = stream;
				m_log = log;
				m_export = null;
				m_exception = null;
			}

			public bool Initialize()
			{
				return true;
			}

			public IExportGedComInterOp Export
			{
				set {m_export = value;}
			}

			/// <summary>
			/// Reports all bytes written, or 0 after storing the exception; the stored exception is
			/// thrown by the next CheckResult.
			/// </summary>
			public int WriteBytes (byte[] data, int bytes)
			{
				try
				{
					m_stream.Write(data, 0, bytes);
				}
				catch (Exception exception)
				{
					m_exception = exception;
					return 0;
				}

				return bytes;
			}

			public bool OnPersona (int nPID, int fAttributes, String sAssertionXML, String sPIDCookie)
			{
				// Null XML becomes an empty buffer, so the native side always gets a valid array
				// and a length of 0.
				byte[] utf8 = sAssertionXML == null ? new byte[0] : System.Text.Encoding.UTF8.GetBytes(sAssertionXML);
				return CheckResult(m_export.OnPersona(nPID, sPIDCookie, fAttributes, utf8, utf8.Length));
			}

			public bool OnRelationship(int nPID, String sRelationshipType, int nRID, int fRelationshipAttributes, String sRelationshipXML, String sCookie)
			{
				byte[] utf8 = sRelationshipXML == null ? new byte[0] : System.Text.Encoding.UTF8.GetBytes(sRelationshipXML);
				return CheckResult(m_export.OnRelationship(nPID, sRelationshipType, nRID, fRelationshipAttributes, utf8, utf8.Length, sCookie));
			}

			public bool OnData(int nID, String sType, String sDataXML, String sCookie)
			{
				byte[] utf8 = sDataXML == null ? new byte[0] : System.Text.Encoding.UTF8.GetBytes(sDataXML);
				// Flags are always sent as 0 for data records.
				return CheckResult(m_export.OnData(nID, sCookie, sType, 0, utf8, utf8.Length));
			}

			public bool OnObject(
				String pszGUID, String pszName, byte[] data,
				String pszType, String pszSubType, String pszMetaDataXML)
			{
				return true;
			}


			public bool OnObjectReference(String pszGUID, int idPersona)
			{
				return true;
			}

			public bool OnCompletion()
			{
				return CheckResult(m_export.OnCompletion());
			}

			bool Close()
			{
				return CheckResult(m_export.Close());
			}

			/// <summary>
			/// Closes the native exporter; a false result from Close is discarded, though a stored
			/// exception or Fatal status still throws.
			/// </summary>
			public void Terminate()
			{
				Close();
			}

			/// <summary>
			/// A stored write exception wins over the status; Fatal throws with the log text;
			/// otherwise only Success counts as true, so Cancel, Skip, Done and the others give
			/// false.
			/// </summary>
			bool CheckResult(StatusInterOp status)
			{
				if (m_exception != null)
				{
					throw m_exception;
				}
				else if (status == StatusInterOp.Fatal)
				{
					throw new GedComException (String.Format(FTM.Shared.GlobalStrings.FatalErrorIntGedcomImportExportLibraryWhileExporting, m_log.Message));
				}
				return status == StatusInterOp.Success;
			}
		}
		#endregion

		#region Data members

		/// <summary>
		/// True once global initialization succeeded; Cleanup calls AA_GlobalCleanup only while it
		/// is set.
		/// </summary>
		bool _libLoaded = false;

		/// <summary>
		/// With flags 0 the call adds a reference to the module if it is already loaded.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Auto)]
		[return: MarshalAs(UnmanagedType.Bool)]

		static extern bool GetModuleHandleEx(Int32 flags, String lpModuleName, out IntPtr ptr);

		[DllImport("kernel32.dll")]
		static extern IntPtr LoadLibrary(String lpModuleName);

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]

		static extern bool FreeLibrary(IntPtr hModule);

		/// <summary>
		/// Both init variants take a log level and sink, an output buffer with its capacity in
		/// characters, and a compare flag; the OptStr variant adds an options string.
		/// </summary>
		[DllImport("ImExGED.dll", CallingConvention = CallingConvention.StdCall)]
		static extern StatusInterOp AA_GlobalInit([In, MarshalAs(UnmanagedType.LPStr)] String path, LogTypeInterOp type,
			[In, MarshalAs(UnmanagedType.Interface)] ILogInterOp log,
			[Out, MarshalAs(UnmanagedType.LPStr)] StringBuilder outputPath, int pathChars,
			[In, MarshalAs(UnmanagedType.I1)] bool needCompare);

		[DllImport("ImExGED.dll", CallingConvention = CallingConvention.StdCall)]
		static extern StatusInterOp AA_GlobalInitOptStr([In, MarshalAs(UnmanagedType.LPStr)] String path, LogTypeInterOp type,
			[In, MarshalAs(UnmanagedType.Interface)] ILogInterOp log,
			[Out, MarshalAs(UnmanagedType.LPStr)] StringBuilder outputPath, int pathChars,
			[In, MarshalAs(UnmanagedType.I1)] bool needCompare, [MarshalAs(UnmanagedType.LPStr)] String pszOptionsString);

		[DllImport("ImExGED.dll", CallingConvention = CallingConvention.StdCall)]
		static extern void AA_GlobalCleanup();

		[DllImport("ImExGED.dll", CallingConvention = CallingConvention.StdCall)]
		static extern StatusInterOp AA_ImportGedCom([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] data, int dataBytes,
			[In, MarshalAs(UnmanagedType.Interface)] IImportGedComInterOp import);

		[DllImport("ImExGED.dll", CallingConvention = CallingConvention.StdCall)]
		static extern StatusInterOp AA_Import([MarshalAs(UnmanagedType.LPStr)] String pszFormat, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] data,
			int dataBytes,
			[MarshalAs(UnmanagedType.LPStr)] String pszTreeName, [MarshalAs(UnmanagedType.LPStr)] String pszGID,
			[In, MarshalAs(UnmanagedType.Interface)] IImportGedComInterOp import);

		[DllImport("ImExGED.dll", CallingConvention = CallingConvention.StdCall)]
		static extern StatusInterOp AA_ImportFile([MarshalAs(UnmanagedType.LPStr)] String pszFile,
			[In, MarshalAs(UnmanagedType.Interface)] IImportGedComInterOp import);

		[DllImport("ImExGED.dll", CallingConvention = CallingConvention.StdCall)]
		static extern StatusInterOp AA_ExportGedCom([In, MarshalAs(UnmanagedType.Interface)] IOutputStreamInterOp output,
			[MarshalAs(UnmanagedType.Interface)] out IExportGedComInterOp export);

		#endregion

		/// <summary>
		/// Numeric values are marshalled as I4 across the native boundary, so each must stay equal
		/// to the native code it represents.
		/// </summary>
		enum StatusInterOp
		{
			Success = 0,
			Fatal = 1,
			Failure = 2,
			Cancel = 3,
			Unsupported = 4,
			Skip = 5,
			Done = 6
		}
		/// <summary>
		/// Ordered from most to least severe after None; Log.Write depends on this order.
		/// </summary>
		enum LogTypeInterOp
		{
			None = 0,
			Fatal = 1,
			Failure = 2,
			Error = 3,
			Warning = 4,
			Header = 5,
			Log = 6,
			Time = 7,
			Assert = 8,
			Debug = 9,
			Any = 10
		}

		/// <summary>
		/// Imports data from a GEDCOM into a FTM tree 
		/// </summary>
		/// <param name="data">Input GEDCOM data</param>
		/// <param name="import">Object handling individual import events</param>
		/// <returns>true on success</returns>
		public bool ImportGedCom(string format, byte[] data, int cbdata, string treeName, string gid, IImportGedCom import)
		{
			// Argument checks throw GedComException rather than ArgumentNullException.
			if (import == null)
			{
				throw new GedComException("IImportGedCom import is null in ImportGedCom");
			}
			if (data == null)
			{
				throw new GedComException("data is null in ImportGedCom");
			}
			ImportGedComInterOp importInterOp = new ImportGedComInterOp(import);
			if (importInterOp == null)
			{
				throw new GedComException("importInterOp is null in ImportGedCom");
			}
			// Clears the previous operation's message so a failure here reports only its own log
			// text.
			m_log.Reset();
			String e = "";
			StatusInterOp result = StatusInterOp.Success;
			try
			{
				result = AA_Import(format, data, cbdata, treeName, gid, importInterOp);
			}
			catch (System.Exception exception)
			{
				// The exception text is kept for the error message, and the result is treated as
				// Fatal.
				e = exception.ToString();
				result = StatusInterOp.Fatal;
			}
			// A handler exception takes precedence over any native status and is rethrown as is.
			if (importInterOp.Exception != null)
			{
				throw importInterOp.Exception;
			}
			else if (result == StatusInterOp.Fatal)
			{
				throw new GedComException (String.Format(FTM.Shared.GlobalStrings.ErrorDuringImportInternalErrorWhileImportingGedcom, e, m_log.Message));
			}

			// OnCompletion runs only after a Success result, because && short-circuits; Cancel,
			// Failure or any other status returns false without calling it.
			return result == StatusInterOp.Success && import.OnCompletion();
		}

		/// <summary>
		/// Imports data from a GEDCOM into a FTM tree 
		/// </summary>
		/// <param name="file">Input file of GEDCOM data </param>
		/// <param name="import">Object handling individual import events</param>
		/// <returns>true on success</returns>
		public bool ImportFile(string file, IImportGedCom import)
		{
			// Same flow as ImportGedCom, except that the native library reads the file itself and
			// failures are also written to the event log.
			if (import == null)
			{
				EventLog.WriteEntry ("ImExGED", "IImportGedCom import is null in ImportGedCom", EventLogEntryType.Error);
				throw new GedComException("IImportGedCom import is null in ImportGedCom");
			}
			ImportGedComInterOp importInterOp = new ImportGedComInterOp(import);
			if (importInterOp == null)
			{
				EventLog.WriteEntry ("ImExGED", "importInterOp is null in ImportGedCom", EventLogEntryType.Error);
				throw new GedComException("importInterOp is null in ImportGedCom");
			}
			m_log.Reset();
			StatusInterOp result = StatusInterOp.Success;
			try
			{
				result = AA_ImportFile(file, importInterOp);
			}
			catch (System.Exception exception)
			{
				EventLog.WriteEntry ("ImExFile", exception.ToString(), EventLogEntryType.Error);
				result = StatusInterOp.Fatal;
			}
			if (importInterOp.Exception != null)
			{
				throw importInterOp.Exception;
			}
			else if (result == StatusInterOp.Fatal)
			{
				EventLog.WriteEntry ("ImExGED", "Internal error while importing file" + m_log.Message, EventLogEntryType.Error);
				throw new GedComException (String.Format(FTM.Shared.GlobalStrings.InternalErrorWhileImportingFile, m_log.Message));
			}

			return result == StatusInterOp.Success && import.OnCompletion();
		}

		/// <summary>
		/// Exports an entire person tree to GEDCOM
		/// </summary>
		/// <param name="gedcom">Output suitable for writing binary data</param>
		/// <returns>An object that controls the export, or null if the 
		/// export could not be started
		/// </returns>
		public IExportGedCom ExportGedCom(Stream gedcom)
		{
			// The shared log is reset and also given to the adapter, so CheckResult can quote
			// failures raised during later export calls.
			m_log.Reset();
			ExportGedComInterOp gedcomInterOp = new ExportGedComInterOp(gedcom, m_log);
			IExportGedComInterOp export;
			// Unlike the import methods, an exception from this native call is not caught here.
			StatusInterOp result = AA_ExportGedCom(gedcomInterOp, out export);
			if (result == StatusInterOp.Fatal)
			{
				throw new GedComException(String.Format(FTM.Shared.GlobalStrings.InternalErrorWhileExportingGedcom, m_log.Message));
			}
			// Assigned before the status check; any status other than Success or Fatal returns
			// null.
			gedcomInterOp.Export = export;
			if (result == StatusInterOp.Success)
			{
				return gedcomInterOp;
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public GedCom()
			: this(null)
		{
		}

		/// <summary>
		/// Field initializers run before the constructor body, so the log exists when it is passed
		/// to the native init call.
		/// </summary>
		Log m_log = new Log();

		/// <summary>
		/// Constructor
		/// </summary>
		public GedCom(String config)
		{
			IntPtr hMod;
			// Repeatedly frees the handle, spinning briefly between attempts, until FreeLibrary
			// returns false; the flag is reused here only as the loop condition.
			if (GetModuleHandleEx (0, "ImExGED", out hMod))
			{
				do
				{
					_libLoaded = FreeLibrary(hMod);
					Thread.SpinWait(10000);
				} while (_libLoaded);
			}
			// Loads the module again before the DllImport entry points bound to ImExGED.dll are
			// first called.
			LoadLibrary ("ImExGED");

			// An empty setting is turned into null, so the native init receives either a path or
			// null, never an empty string.
			String configPath = ConfigurationManager.AppSettings["ExportGedcomsRD"];
			if (configPath != null && configPath.Length < 1)
			{
				configPath = null;
			}
			// The buffer capacity, 256, is passed as pathChars, the size available to the native
			// side.
			StringBuilder path = new StringBuilder(256);
			StatusInterOp status = StatusInterOp.Failure;
			// A null or empty config selects the plain init; otherwise the string goes to the
			// OptStr variant.
			if (String.IsNullOrEmpty(config))
			{
				status = AA_GlobalInit(configPath, LogTypeInterOp.Failure, m_log, path, path.Capacity, false);
			}
			else
			{
				status = AA_GlobalInitOptStr(configPath, LogTypeInterOp.Failure, m_log, path, path.Capacity, false, config);
			}
			// Any status other than Success aborts construction, with the log's worst failure text
			// in the message.
			if (status != StatusInterOp.Success)
			{
				throw new GedComException (String.Format(FTM.Shared.GlobalStrings.UnableToInitializeGedcomImportExportLibrary, m_log.Message));
			}
			_libLoaded = true;
		}

		/// <summary>
		/// Destructor
		/// </summary>
		~GedCom()
		{
			// Cleanup resets its flag, so an explicit Cleanup followed by finalization calls the
			// native cleanup only once.
			Cleanup();
		}

		/// <summary>
		/// Cleanup must be called after using the GEDCOM import/export library
		/// </summary>
		public void Cleanup()
		{
			try
			{
				// Skipped when initialization never succeeded or cleanup has already run.
				if (_libLoaded)
				{
					 AA_GlobalCleanup();
				}
			}
			catch (AccessViolationException)
			{
			}
			finally
			{
				// Cleared even if the native cleanup throws, so later calls never repeat it.
				_libLoaded = false;
			}
		}
	}
	#endregion
}
