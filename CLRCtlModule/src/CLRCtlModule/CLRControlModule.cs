using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Collections;
using System.Reflection;
using System.Configuration.Assemblies;
using System.Resources;
using System.IO;
using System.Runtime.Remoting;
using JaltaBex;


namespace CLRCtlModule
{
/// <summary>
/// CLR Control Module
/// Responsibilites
/// 	load CLR assemblies
/// 	invoke methods
/// 	pass data between the COBOL runtime and CLR
/// Exported methods:
/// 	LoadEntity
/// 	LoadNameSpaceClass
/// 	ExecFunction
/// 	GetContainer
/// 	LoadContainer
/// 	SetCtlTab
/// 	JaltaBexDispose
/// 	GetLastErrorMessage
/// </summary>
	
internal static class CLRControlModule
{


	/// <summary>
	/// One entry per handle given to the runtime: a loaded assembly, a created instance, or an
	/// object returned through the parameter store.
	/// </summary>
	private class CLRObjectRecord
	{
		public string ProgID_Class;
		public uint SolbenorHandle;
		public Assembly AssemblyHandle;
		public System.Reflection.Module ModuleHandle;
		public object ObjectInstance;
		public CContainment ContainerObj;
		public int ControlHandle;
		public object EventObjInstance;
		public Type MrMarshal;
		public object MrMarshalObj;
		/// <summary>
		/// Handles of records created for objects returned while this record was current. They are
		/// released with it.
		/// </summary>
		public ArrayList storedObjects;
	}


	private const int	S_OK = 0;
	static string		traceFileName = "";
	static bool			logging = false;

	static ArrayList	CLRObjects = new ArrayList();
	static string		lastErrorMsg;
	static string		moduleFilePath =  "";
	/// <summary>
	/// Empty, so "not found" messages consist of the class name alone.
	/// </summary>
	static string		errClassNotFound = "";
	/// <summary>
	/// Index of the "current" record. LoadNameSpaceClass, GetContainer, LoadContainer,
	/// FocusFirstCTL and the marshal helpers act on whatever record this points at. LoadEntity,
	/// ExecFunction, SetCtlTab, JaltaBexDispose and releaseStoredObjects move it. Calls from the
	/// runtime must therefore come in order: for example, LoadNameSpaceClass works on the record
	/// the preceding LoadEntity added.
	/// </summary>
	static int			CLRObjRecIndex;
	/// <summary>
	/// Shared counter behind every handle given to the runtime, both from LoadEntity and from
	/// AddMarshalParams. It only increases, so a handle is never reused.
	/// </summary>
	static uint			CLRObjId = 0;

	static string[]		eventPaths = new string[64];
	static string		eventFileINIPath;
	static Stream		eventIni = null;

	static GCHandle		gchLoadEntity;
	static GCHandle		gchLoadNameSpaceClass;
	static GCHandle		gchExecFunction;
	static GCHandle		gchGetContainer;
	static GCHandle		gchLoadContainer;
	static GCHandle		gchSetCtlTab;
	static GCHandle		gchJaltaBexDispose;
 	static GCHandle		gchGetLastErrorMessage;

	/// <summary>
	/// Records are only ever appended, never removed. Dispose clears a record's instance but keeps
	/// its slot, so list positions stay stable and CLRObjRecIndex stays a valid index.
	/// </summary>
	static ArrayList	CLRObjectData = new ArrayList();

	public delegate int		LoadEntityDelegate( string assemblyName, string strongName, string filePath,
							        string assemblyVersion, string culture, string evidence, string moduleName, ref uint SolbenorHandle );
	public delegate int		LoadNameSpaceClassDelegate 
							(
								[        In         ]
								[MarshalAs(UnmanagedType.BStr)         ]  string NameSpace_Class,
								[        In         ]
								[MarshalAs(UnmanagedType.I4)           ]  int NoLoad,
								[        In         ]
								[MarshalAs(UnmanagedType.I4)           ]  int CtlInfoHandle,
								[        In                            ]
								[MarshalAs(UnmanagedType.SafeArray,
								SafeArraySubType=VarEnum.VT_VARIANT)]  ref object[] pParameters
							);
	/// <summary>
	/// SizeParamIndex=5 takes the length of passType from passTypeSize, the sixth parameter
	/// counting from zero. passType must have at least Items.Length entries, or the lookups in
	/// ExecFunction throw.
	/// </summary>
	public delegate int		ExecFunctionDelegate
							( 
								uint SolbenorHandle,
								[        In              ]
								[MarshalAs(UnmanagedType.BStr) ]       string ObjectIdentifier,
								[        In              ]
								[MarshalAs(UnmanagedType.BStr) ]       string UserID,
								[        In         , Out     ]
								[MarshalAs(UnmanagedType.SafeArray,
								SafeArraySubType = VarEnum.VT_VARIANT)] ref object[] Items,
								[    In         , MarshalAs(UnmanagedType.LPArray, 
								ArraySubType = UnmanagedType.I4, SizeParamIndex=5) ] int[] passType, 
																		int passTypeSize
							
							);
	public delegate int		GetContainerDelegate
							( 
								[        In         ] [MarshalAs(UnmanagedType.I4)]  int    ParentWindow,
								[        In         ] [MarshalAs(UnmanagedType.I4)]  int    inTop,
								[        In         ] [MarshalAs(UnmanagedType.I4)]  int    inLeft,
	                            [        In         ] [MarshalAs(UnmanagedType.I4)]  int    inRight,
							    [        In         ] [MarshalAs(UnmanagedType.I4)]  int    inBottom, 
							    ref int containerHandle
							);
	public delegate int		LoadContainerDelegate
							( 
								int    containerHandle,
								int    inTop,
								int    inLeft,
								int    inRight,
								int    inBottom, 
							    ref int controlHandle
							);
	public delegate int		SetCtlTabDelegate
							(
								int    hWnd,
								int    keyCode,
								int    shifted,
								uint   SolbenorHandle	
							);
	public delegate int		JaltaBexDisposeDelegate
							( uint SolbenorHandle
							);
	public delegate string	GetLastErrorMessageDelegate();

	
	[DllImport("kernel32.dll", CharSet = CharSet.Auto)]
	static extern   int		GetModuleFileName( int hModule, System.Text.StringBuilder strFullPath, int nSize );

	[DllImport("Kernel32.dll", CharSet = CharSet.Ansi)]
	static extern uint		GetModuleHandle( IntPtr pModName);
	
	[DllImport("atermmgr.dll", CallingConvention= CallingConvention.StdCall)]
	public static extern void NativeDlgtHandler(string str, IntPtr call);


	/******************************************************
	 * Shared Constructor
	 * Executes once.
	 ******************************************************/
	/// <summary>
	/// CLRControlModule::CLRControlModule()
	/// Static constructor locates the module path and reads the event handler search paths
	/// </summary>
	static CLRControlModule()
	{
	
		int i;
		TextReader iniFileStream = null;
		
		// logging is still false while the static constructor runs, so GetModulePath writes no
		// trace here.
		GetModulePath(); // get path to the host module
		// The module folder is the default search path. The first ini line overwrites it when
		// NetEvents.ini exists.
		eventPaths[0] = moduleFilePath; // set first entry in paths to our module area

		if ( moduleFilePath.Length != 0 )
		{
			 eventFileINIPath = moduleFilePath;
			eventFileINIPath += "\\NetEvents.ini";
			try
			{
				eventIni = new FileStream(eventFileINIPath,FileMode.Open,FileAccess.Read,FileShare.Read);
				iniFileStream = new StreamReader(eventIni);
				// Each line of NetEvents.ini is one folder searched for event handler DLLs, in
				// file order. LoadEventHandlers stops at the first null entry and skips empty
				// lines.
				for(i=0;i<eventPaths.Length;i++)
				{
					eventPaths[i] = iniFileStream.ReadLine();
					if ( eventPaths[i] == null )
					{
						iniFileStream.Close();
						eventIni.Close();
						break;
					}
				}
				if ( i == eventPaths.Length )
				{
					lastErrorMsg = "EventIni path array max exceeded ";
					lastErrorMsg += eventPaths.Length.ToString(); 
				}
				else
				{
					// The module folder goes after the ini folders and takes the null slot that
					// ended the list. With 64 lines nothing is appended, and the error message
					// above is set.
					eventPaths[i] = moduleFilePath;
				}
             }
              catch(EndOfStreamException)
               {
                   iniFileStream.Close();
                   eventIni.Close();
               }
             catch (Exception)
             {
             }
             finally
             {
                 if ( eventIni != null )
                 {
                     eventIni.Close();
                 }
             }
		 }
	}

	/// <summary>
	/// CLRControlModule::StartUp(string Message)
	/// Returns S_OK or nonzero if the module failed to startunsuccessfully
	/// </summary>
	static int StartUp(string Message)
	{
		lastErrorMsg = "No Error";

		// Logging is turned on only by ";log" anywhere in the startup message.
		if ( Message.Contains(";log") )
		{
			logging    = true;
		}

		try 
		{
			if (logging)
			{
				InitLogging();

				// Checked again because InitLogging turns logging off when the trace file cannot
				// be created.
				if (logging)
				{
					LogMessage("Begin Startup...");
				}
			}
		}
		catch (Exception ex)
		{
			if (logging)
			{
				MessageBox.Show(ex.Message);
			}
			logging = false;
		}

		try 
		{
			LoadEntityDelegate ld    = new LoadEntityDelegate(LoadEntity);
			// The GCHandle keeps the delegate reachable. Without it the collector could reclaim
			// the delegate while native code still holds the function pointer, and the next call
			// from the runtime would jump into freed memory.
			gchLoadEntity = GCHandle.Alloc(ld);
			IntPtr        ip = Marshal.GetFunctionPointerForDelegate(ld); 
			// Registers the function pointer with the native host under this name. The runtime
			// calls back into this module through these names only.
			NativeDlgtHandler("LoadEntity",ip);
	
			if (logging)
			{
				LogMessage("LoadEntity - export successful");
			}

			LoadNameSpaceClassDelegate lnsd = new LoadNameSpaceClassDelegate(LoadNameSpaceClass);
			gchLoadNameSpaceClass = GCHandle.Alloc(lnsd);
			ip = Marshal.GetFunctionPointerForDelegate(lnsd);
			NativeDlgtHandler("LoadNameSpaceClass",ip );
			
			if (logging)
			{
				LogMessage("LoadNameSpaceClass - export successful");
			}

			ExecFunctionDelegate efn = new ExecFunctionDelegate(ExecFunction);
			gchExecFunction = GCHandle.Alloc(efn);
			ip = Marshal.GetFunctionPointerForDelegate(efn);
			NativeDlgtHandler("ExecFunction",ip );

			if (logging)
			{
				LogMessage("ExecFunction - export successful");
			}

			GetContainerDelegate gccd = new GetContainerDelegate(GetContainer);
			gchGetContainer = GCHandle.Alloc(gccd);
			ip = Marshal.GetFunctionPointerForDelegate(gccd);
			NativeDlgtHandler("GetContainer",ip );
			
			if (logging)
			{
				LogMessage("GetContainer - export successful");
			}

			LoadContainerDelegate lccd = new LoadContainerDelegate(LoadContainer);
			gchLoadContainer = GCHandle.Alloc(lccd);
			ip = Marshal.GetFunctionPointerForDelegate(lccd);
			NativeDlgtHandler("LoadContainer",ip );
			
			if (logging)
			{
				LogMessage("LoadContainer - export successful");
			}

			SetCtlTabDelegate sctd = new SetCtlTabDelegate(SetCtlTab);
			gchSetCtlTab = GCHandle.Alloc(sctd);
			ip = Marshal.GetFunctionPointerForDelegate(sctd);
			NativeDlgtHandler("SetCtlTab",ip );

			if (logging)
			{
				LogMessage("SetCtlTab - export successful");
			}

			JaltaBexDisposeDelegate jbdd = new JaltaBexDisposeDelegate(JaltaBexDispose);
			gchJaltaBexDispose = GCHandle.Alloc(jbdd);
			ip = Marshal.GetFunctionPointerForDelegate(jbdd);
			NativeDlgtHandler("JaltaBexDispose",ip);

			if (logging)
			{
				LogMessage("JaltaBexDispose - export successful");
			}

			GetLastErrorMessageDelegate gemd = new GetLastErrorMessageDelegate(GetLastErrorMessage);
			gchGetLastErrorMessage = GCHandle.Alloc(gemd);
			ip = Marshal.GetFunctionPointerForDelegate(gemd);
			NativeDlgtHandler("GetLastErrorMessage",ip );

			if (logging)
			{
				LogMessage("GetLastErrorMessage - export successful");
			}
		}
		catch
		{
			lastErrorMsg = "Failed to export one or more delegates";
			if (logging)
			{
				LogMessage(lastErrorMsg);
			}
			// Any failed export fails startup with -6. Exports registered before the failure stay
			// registered.
			return (int)errorReturns.DELEGATE_EXPORT_FAILED;
		}

		if (logging)
		{
			LogMessage("Startup successfull.");
		}

		return S_OK;
	}


	/// <summary>
	/// CLRControlModule::Shutdown(string Message)
	/// Returns S_OK or nonzero if the module failed to shutdown successfully
	/// </summary>
	static int Shutdown(string Message)
	{

		if (logging)
		{
			LogMessage("CLR shutdown");
		}


		for ( int i = 0; i < CLRObjectData.Count; i++ )
		{
			if (((CLRObjectRecord)CLRObjectData[i]).EventObjInstance != null )
			{
				Type t = ((CLRObjectRecord)CLRObjectData[i]).EventObjInstance.GetType();
 				MethodInfo mh = t.GetMethod("UnHookHandlers");
				object[]	mp = new object[1];
				mp[0] = ((CLRObjectRecord)CLRObjectData[i]).ObjectInstance;
				// UnHookHandlers gets the instance before it is cleared below, so the handler
				// object can detach from the live control.
				mh.Invoke(((CLRObjectRecord)CLRObjectData[i]).EventObjInstance,mp);
				((CLRObjectRecord)CLRObjectData[i]).EventObjInstance = null;
			}

			if (((CLRObjectRecord)CLRObjectData[i]).ContainerObj != null )
			{
				try
				{
					((CLRObjectRecord)CLRObjectData[i]).ContainerObj.Scrapit();
					GC.SuppressFinalize(((CLRObjectRecord)CLRObjectData[i]).ContainerObj);

					((CLRObjectRecord)CLRObjectData[i]).ContainerObj = null;
				}
				catch(Exception ex)
				{
					System.Exception eInner = ex.InnerException;
					if (eInner != null && eInner.Message.Length > 0)
					{
						lastErrorMsg = eInner.Message;
						if (logging)
						{
							LogMessage(lastErrorMsg);
						}
						// The first failing container stops shutdown with -7. Records after it are
						// not processed.
						return (int)errorReturns.SHUTDOWN_FAILED;
					}
					else if (ex.Message.Length > 0)
					{
						lastErrorMsg = ex.Message;
					}
					else
					{
						lastErrorMsg = "CLR Shutdown Failed";
					}
					if (logging)
					{
						LogMessage(lastErrorMsg);
					}
					return (int)errorReturns.SHUTDOWN_FAILED;
				}
			}
				((CLRObjectRecord)CLRObjectData[i]).ObjectInstance = null;
				releaseStoredObjects(((CLRObjectRecord)CLRObjectData[i]).storedObjects);
		}


		gchLoadEntity.Free();
		gchLoadNameSpaceClass.Free();
		gchExecFunction.Free();
		gchGetContainer.Free();
		gchLoadContainer.Free();
		gchSetCtlTab.Free();
		gchJaltaBexDispose.Free();
		gchGetLastErrorMessage.Free();

		return S_OK;
	}


	/// <summary>
	/// CLRControlModule::JaltaBexDispose(uint SolbenorHandle)
	/// Returns S_OK or nonzero if cleanup on the object had any problems
	/// </summary>
	static int JaltaBexDispose(uint SolbenorHandle)
	{
		int i;

		if (logging)
		{
			LogMessage("CLR Dispose");
		}


		// find the object that belongs to the handle

		for(i = 0;i < CLRObjectData.Count;++i)
		{
			if ( ((CLRObjectRecord)CLRObjectData[i]).SolbenorHandle == SolbenorHandle )
			{
				// Besides finding the record, this leaves it as the current record for later
				// calls.
				CLRObjRecIndex = i;
				break;
			}
		}

		if ( i == CLRObjectData.Count )
		{
			// An unknown handle is not an error, so disposing twice returns S_OK.
			return S_OK;
		}

		if (((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).EventObjInstance != null )
		{
			Type t = ((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).EventObjInstance.GetType();
			MethodInfo mh = t.GetMethod("UnHookHandlers");
			object[]	mp = new object[1];
			mp[0] = ((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).ObjectInstance;
			mh.Invoke(((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).EventObjInstance,mp);
			((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).EventObjInstance = null;
		}

		if (((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).ContainerObj != null )
		{
			try
			{
				((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).ContainerObj.Scrapit();
				GC.SuppressFinalize(((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).ContainerObj);

				((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).ContainerObj = null;
			}
			catch(Exception ex)
			{
				System.Exception eInner = ex.InnerException;
				if (eInner != null && eInner.Message.Length > 0)
				{
					lastErrorMsg = eInner.Message;
				}
				else if (ex.Message.Length > 0)
				{
					lastErrorMsg = ex.Message;
				}
				else
				{
					lastErrorMsg = "CLR Dispose Failed";
				}
				if (logging)
				{
					LogMessage(lastErrorMsg);
				}
				return (int)errorReturns.DISPOSE_FAILED;
			}
		}


		((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).ObjectInstance = null;
		// Releases every object handed out while this record was current, recursively.
		releaseStoredObjects(((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).storedObjects);


		lastErrorMsg = "No Error";

	return S_OK;

	}


	private static void DumpCLRObjectRecord( string message, CLRObjectRecord objRec)
	{

		LogMessage(message);
		LogMessage("    ProgID_Class: " + objRec.ProgID_Class);
		LogMessage("    SolbenorHandle: " + objRec.SolbenorHandle.ToString());

		if (objRec.AssemblyHandle == null)
		{
			LogMessage("    AssemblyHandle: null");
		}
		else
		{
			LogMessage("    AssemblyHandle: " + objRec.AssemblyHandle.ToString());
		}
		if (objRec.ModuleHandle == null)
		{
			LogMessage("    ModuleHandle: null");
		}
		else
		{
			LogMessage("    ModuleHandle: " + objRec.ModuleHandle.ToString());
		}
		if (objRec.ObjectInstance == null)
		{
			LogMessage("    ObjectInstance: null");
		}
		else
		{
			LogMessage("    ObjectInstance: " + objRec.ObjectInstance.ToString());
		}
		if (objRec.ContainerObj == null)
		{
			LogMessage("    ContainerObj: null");
		}
		else
		{
			LogMessage("    ContainerObj: " + objRec.ContainerObj.ToString());
		}
		LogMessage("    ControlHandle: " + objRec.ControlHandle.ToString());
		if (objRec.EventObjInstance == null)
		{
			LogMessage("    EventObjInstance: null");
		}
		else
		{
			LogMessage("    EventObjInstance: " + objRec.EventObjInstance.ToString());
		}
		if (objRec.MrMarshal == null)
		{
			LogMessage("    MrMarshal: null");
		}
		else
		{
			LogMessage("    MrMarshal: " + objRec.MrMarshal.ToString());
		}
		if (objRec.MrMarshalObj == null)
		{
			LogMessage("    MrMarshalObj: null");
		}
		else
		{
			LogMessage("    MrMarshalObj: " + objRec.MrMarshalObj.ToString());
		}
		if ( objRec.storedObjects == null || objRec.storedObjects.Count == 0) 
		{
			LogMessage("    storedObjects: none");
		}
		else
		{
			LogMessage("    storedObjects: " + objRec.storedObjects.ToString());
		}
	}
   
	/// <summary>
	/// CLRControlModule::LoadEntity(string assemblyName, string strongName, string filePath, string assemblyVersion,
	///                              string culture, string evidence, string moduleName, ref uint SolbenorHandle)
	/// Results are returned in the object ref parm (SolbenorHandle) or an error message is set.
	/// 
	///    returns S_OK  - success with SolbenorHandle.
	///    returns nonzero - unsuccessful with lastErrorMsg it's code.
	///  
	/// The method is used to find assemblies
	/// </summary>
	static int LoadEntity( string assemblyName, string strongName, string filePath, 
								string assemblyVersion, string culture, string evidence, string moduleName, ref uint SolbenorHandle)
	{
		AssemblyName	assName  = new AssemblyName();
		System.Text.StringBuilder sb  = new System.Text.StringBuilder(256);
		string separator = ", ";
		int x;
		int y;
		int z;
		loadTypes loadedTypes = 0;
		string displayName;
		string asDll;
		byte[] pubKeyToken = new byte[8];
		byte highNibble;
		string mdName;

		System.Reflection.Module loadedModule = null;
		Assembly assembly = null;
		AssemblyXML axml;
		CLRObjectRecord newRecord = new CLRObjectRecord();

		if (logging)
		{
			LogMessage("LoadEntity");
		}

		// A non-empty filePath is first read as an assembly descriptor. If it names a file, that
		// file is loaded directly, and no module or name-based lookup takes place.
		if (filePath.Length > 0)
		{
			axml = new AssemblyXML(filePath);
			if ( axml.filePath.Length > 0)
			{
				try
				{
					assembly = Assembly.LoadFrom(axml.filePath);
				}
				catch (Exception ex)
				{
					lastErrorMsg = ex.Message;
					return (int)errorReturns.ASSEMBLY_NOT_FOUND;
				}

				if (assembly == null)
				{
					lastErrorMsg = axml.Assembly + " Assembly not found";
					return (int)errorReturns.ASSEMBLY_NOT_FOUND;
				}

				newRecord = new CLRObjectRecord();
				CLRObjId++;
				newRecord.SolbenorHandle = CLRObjId;
				SolbenorHandle = newRecord.SolbenorHandle;
				newRecord.AssemblyHandle = assembly;
				CLRObjectData.Add(newRecord);
				CLRObjRecIndex = CLRObjectData.Count-1;

				if (logging)
				{
					DumpCLRObjectRecord("new CLRObjectRecord from filePath <" + filePath + ">", newRecord);
					LogMessage("  CLRObjRecIndex: " + CLRObjRecIndex.ToString());
				}
			
				lastErrorMsg = "No Error";

				return S_OK;
			}
			else if (axml.lastErrorMsg != null && axml.lastErrorMsg.Length > 0)
			{
				lastErrorMsg = axml.lastErrorMsg;
				return (int)errorReturns.ASSEMBLY_NOT_FOUND;
			}

			// Assembly-Descriptor was no good. try again as before

			if (axml.Assembly.Length > 0)
			{
				assemblyName = axml.Assembly;
			}
			if (axml.StrongName.Length > 0)
			{
				strongName = axml.StrongName;
			}
			if (axml.Version.Length > 0)
			{
				assemblyVersion = axml.Version;
			}
			if (axml.Culture.Length > 0)
			{
				culture = axml.Culture;
			}

			filePath = "";  // now we should not try again to interpret filePath as an assembly-descriptor
		}	// end if (filePath.Length > 0)

		if ( assemblyName.Length > 0 )
		{
			loadedTypes |= loadTypes.ASSEMBLY;
			// Hyphens in the name from the runtime become underscores to match CLR naming.
			assemblyName = assemblyName.Replace('-','_');
			assName.Name = assemblyName;

			if (logging)
			{
				LogMessage("  Assembly Name: " + assemblyName);
			}
		}
 
 		x     = 0;
 		z  = 0;
		if ( strongName.Length > 0 )
		{
			if (logging)
			{
				LogMessage("  Strong Name: " + strongName);
			}

		    loadedTypes |= loadTypes.STRONG;
       	
			highNibble = 0;
			// Decodes a hex public key token, two characters per byte, high digit first. Only
			// digits and lowercase a to f are read as hex. Example: "b7" gives high 176 (0xB0) and
			// low 7, so the byte is 183 (0xB7).
			while(x < strongName.Length)
			{
				y = x % 2;
				switch(strongName[x])
				{
				case 'a' :
					  if (y == 0)
					  {
   					       highNibble = 160;
						   break;
					  }
 					  // pubKeyToken holds 8 bytes, so strongName must not exceed 16 hex digits.
 					  // Fewer digits leave trailing zero bytes.
 					  pubKeyToken[z++] = (byte)(highNibble | 10);
   					  break;
				case 'b' :
					  if (y == 0)
					  {
   					       highNibble = 176;
						   break;
					  }
 					  pubKeyToken[z++] = (byte)(highNibble | 11);
   					  break;
				case 'c' :
					  if (y == 0)
					  {
   					       highNibble = 192;
						   break;
					  }
 					  pubKeyToken[z++] = (byte)(highNibble | 12);
   					  break;
				case 'd' :
					  if (y == 0)
					  {
   					       highNibble = 208;
						   break;
					  }
 					  pubKeyToken[z++] = (byte)(highNibble | 13);
   					  break;
				case 'e' :
					  if (y == 0)
					  {
   					       highNibble = 224;
						   break;
					  }
 					  pubKeyToken[z++] = (byte)(highNibble | 14);
   					  break;
				case 'f' :
					  if (y == 0)
					  {
   					       highNibble = 240;
						   break;
					  }
 					  pubKeyToken[z++] = (byte)(highNibble | 15);
   					  break;
				default:
					  if (  y == 0)
					  {
						   highNibble = (byte)strongName[x];
						   highNibble &= 0x0f;
						   highNibble <<= 4;
						   break;
					  }
					  pubKeyToken[z++] = (byte)(highNibble | (strongName[x] & 0x0f));
					  break;
				}
			   x++;
			}
			assName.HashAlgorithm = AssemblyHashAlgorithm.SHA1;
			assName.SetPublicKeyToken(pubKeyToken);
		}

		if (assemblyVersion.Length > 0)
		{
			if (logging)
			{
				LogMessage("  Assembly Version: " + assemblyVersion);
			}

 			loadedTypes |= loadTypes.VERSION;
			assName.Version = new System.Version(assemblyVersion);
		}

		if (((loadedTypes & loadTypes.ASSEMBLY) > 0) ||
		    ((loadedTypes & loadTypes.STRONG)> 0) ||
		    ((loadedTypes & loadTypes.VERSION) > 0) )
		{
			// Only the parts given are appended, e.g. "Name, Version=1.0.0.0": the loader
			// rejects an empty Version or publicKeyToken.
			sb.Append(assemblyName);
			if (assemblyVersion.Length > 0)
			{
				sb.Append(separator);
				sb.Append("Version=");
				sb.Append(assemblyVersion);
			}
			if (strongName.Length > 0)
			{
				sb.Append(separator);
				sb.Append("publicKeyToken=");
				sb.Append(strongName);
			}
			if (culture.Length > 0)
			{
				sb.Append(separator);
				sb.Append("culture=");
				sb.Append(culture);
			}
			displayName = sb.ToString();

			// The display name is stored up front, so a later "Assembly not found" message names
			// what was requested.
			lastErrorMsg = sb.ToString();
		}
		else
		{
			displayName = assemblyName;
			lastErrorMsg = assemblyName;
		}

		// Lets try to load the assembly


		try
		{
			// A failed Load is only logged. The next step tries name.dll in the host module
			// folder.
			assembly = Assembly.Load(displayName);
		}
		catch (Exception ex)
		{
			if (logging)
			{
				LogMessage(ex.Message);
			}
		}

		if (assembly == null)
		{
			asDll = moduleFilePath + "\\" + assemblyName + ".dll";
			try
			{
				assembly = Assembly.LoadFrom(asDll);
			}
			catch (Exception ex)
			{
				System.Exception eInner = ex.InnerException;
				if (eInner != null && eInner.Message.Length > 0)
				{
					lastErrorMsg = eInner.Message;
				}
				else if (ex.Message.Length > 0)
				{
					lastErrorMsg = ex.Message;
				}
				else
				{
					lastErrorMsg = "Assembly not found " + asDll;
				}
				if (logging)
				{
					LogMessage(lastErrorMsg);
				}
				return (int)errorReturns.ASSEMBLY_NOT_FOUND;
			}

			if (assembly == null)
			{
				lastErrorMsg = lastErrorMsg + " Assembly not found";
				if (logging)
				{
					LogMessage(lastErrorMsg);
				}
				return (int)errorReturns.ASSEMBLY_NOT_FOUND;
			}
		}

		assName = assembly.GetName();
		// The manifest file name comes from the CodeBase URI after its last slash.
		y = assName.CodeBase.LastIndexOf('/');
		if ( y != -1)
		{
			mdName = assName.CodeBase.Substring(++y);
		}
		else
		{
			mdName = assName.CodeBase;
		}

		

		// A module is selected only when moduleName differs from the manifest file name, ignoring
		// case. When GetModule finds nothing, loadedModule stays null and types are looked up in the
		// whole assembly.
		if ( moduleName != null && moduleName.Length > 0 && string.Compare(moduleName,mdName,true) != 0 )
		{
			try
			{
				loadedModule = assembly.GetModule(moduleName);
			}
			catch (Exception ex)
			{
				System.Exception eInner = ex.InnerException;
				if (eInner != null && eInner.Message.Length > 0)
				{
					lastErrorMsg = eInner.Message;
				}
				else if (ex.Message.Length > 0)
				{
					lastErrorMsg = ex.Message;
				}
				else
				{
					lastErrorMsg = "LoadModule Failed " + moduleName;
				}
				if (logging)
				{
					LogMessage(lastErrorMsg);
				}
				return (int)errorReturns.ASSEMBLY_NOT_FOUND;
			}
		}

		// The record holds no instance until LoadNameSpaceClass runs on it as the current record.
		newRecord = new CLRObjectRecord();
		CLRObjId++;
		newRecord.SolbenorHandle = CLRObjId;
		SolbenorHandle = newRecord.SolbenorHandle;
		newRecord.AssemblyHandle          = assembly;
		newRecord.ModuleHandle   = loadedModule;
		CLRObjectData.Add(newRecord);
		CLRObjRecIndex = CLRObjectData.Count-1;

		if (logging)
		{
			DumpCLRObjectRecord("new CLRObjectRecord", newRecord);
			LogMessage("  CLRObjRecIndex: " + CLRObjRecIndex.ToString());
		}
	
		lastErrorMsg = "No Error";

		return S_OK;
	}

	/// <summary>
	/// CLRControlModule::LoadNameSpaceClass(string NameSpace_Class,int NoLoad, int CtlInfoHandle, ref object[] pParameters)
	/// Results are returned in the object ref parm (SolbenorHandle) or an error message is set.
	/// 
	///    returns S_OK  - success with SolbenorHandle.
	///    returns nonzero - unsuccessful with lastErrorMsg it's code
	///
	/// </summary>
	static int LoadNameSpaceClass ([    In       ] [MarshalAs(UnmanagedType.BStr)] string NameSpace_Class,
									[ In ] [MarshalAs(UnmanagedType.I4)]      int NoLoad,
									[ In ] [MarshalAs(UnmanagedType.I4)]      int CtlInfoHandle,
									[ In ] [MarshalAs(UnmanagedType.SafeArray,SafeArraySubType=VarEnum.VT_VARIANT)] ref object[] pParameters )
	{
		Type				classType;
		BindingFlags		flags;
		object				classObject = null;
		int eventHandlerResult = 0;

		if (logging)
		{
			LogMessage("LoadNameSpaceClass");
		}

		lastErrorMsg = "No Error";

		//
		// Make Sure we are using the CLR style of Class name.
		//
		NameSpace_Class = NameSpace_Class.Replace('-','_');

		if (logging)
		{
			LogMessage("  Class: " + NameSpace_Class);
		}

		// Retrieve a Type reference to the object

		if ( ((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).ModuleHandle == null )
		{
			// Lookup ignores case and returns null instead of throwing. The null is reported as -4
			// after the creation step.
			classType = ((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).AssemblyHandle.GetType(NameSpace_Class,false,true);
		}
		else
		{
			classType = ((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).ModuleHandle.GetType (NameSpace_Class,false,true);
		}


		// Create Instance if requested on the LoadObject call.
		try
		{
			// A nonzero NoLoad only checks that the class exists. ObjectInstance is then stored as
			// null.
			if ( NoLoad == 0)
			{
				if ( classType != null )
				{
					flags = BindingFlags.IgnoreCase | 
							BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

					// Constructor arguments are used only when the first element is non-null.
					// Otherwise the parameterless constructor, public or not, is called.
					if ( pParameters.Length > 0 && pParameters[0] != null )
					{
						classObject = Activator.CreateInstance(classType,flags,null,pParameters,null);
					}
					else
					{
						classObject = Activator.CreateInstance(classType,flags,null,null,null);
					}
					if ( classObject == null )
					{
						lastErrorMsg = errClassNotFound + NameSpace_Class;
						if (logging)
						{
							LogMessage(lastErrorMsg);
						}
						return (int)errorReturns.NAMESPACE_CLASS_NOT_FOUND;
					}
				}


			}
		 }
		catch(Exception ex)
		{
			System.Exception eInner = ex.InnerException;
			if (eInner != null && eInner.Message.Length > 0)
			{
				lastErrorMsg = eInner.Message;
			}
			else if (ex.Message.Length > 0)
			{
				lastErrorMsg = ex.Message;
			}
			else
			{
				lastErrorMsg = "CreateInstance Failed " + NameSpace_Class;
			}
			if (logging)
			{
				LogMessage(lastErrorMsg);
			}
			return (int)errorReturns.NAMESPACE_CLASS_FAILED;
		}

		if ( classType == null )
		{
			lastErrorMsg = errClassNotFound + NameSpace_Class;
			if (logging)
			{
				LogMessage(lastErrorMsg);
			}
			return (int)errorReturns.NAMESPACE_CLASS_NOT_FOUND;
		}

 		((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).ProgID_Class   = NameSpace_Class;
 		((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).ObjectInstance = classObject;

		eventHandlerResult = 0;

		// Event handlers are wired only when the runtime passes a control info handle. Their
		// result becomes the return value.
		if ( CtlInfoHandle != 0 )
		{
			eventHandlerResult = LoadEventHandlers(classObject,NameSpace_Class,CtlInfoHandle);
		}
		return eventHandlerResult;
	}


 	/// <summary>
	/// CLRControlModule::LoadEventHandlers(object loadedObject, string NameSpace_Class, int CtlInfoHandle)
	/// 
	///    returns S_OK  - If Event Handlers are not provided, Success.
	///                    If Event Handlers are provided, a successful wireup of the handles..
	///    returns nonzero - Unable to wire up the handlers or some other call failed.
	///
	/// </summary>
	private static int LoadEventHandlers(object loadedObject, string NameSpace_Class, int CtlInfoHandle)
	{
		object[]	methParams = new object[2];
		int	i;
		MethodInfo	method;
		string fullname;
		System.Runtime.Remoting.ObjectHandle h = null;

		if (logging)
		{
			LogMessage("Loading Event Handlers");
		}
	
		// The first folder holding <class>.dll with a GarreRenCallBack type wins. Load failures
		// are ignored so the next folder can be tried.
		for ( i = 0; i < eventPaths.Length; i++)
		{
			if ( eventPaths[i] == null )
			{
 				break;
			}
			if ( eventPaths[i].Length != 0 )
			{
				fullname = eventPaths[i] + "\\" + NameSpace_Class + ".dll";
				h = null;
				try
				{
		 			h = Activator.CreateInstanceFrom(fullname, "GarreRenCallBack");
				}
				catch
				{
				}
				if ( h != null)
				{
 					((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).EventObjInstance = h.Unwrap();

					Type evInstanceType = ((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).EventObjInstance.GetType();

					// The handler type must expose SetupHandlers(object, int) and
					// UnHookHandlers(object), which dispose and shutdown call later.
					method = evInstanceType.GetMethod("SetupHandlers");
					methParams[0] = loadedObject;
					methParams[1] = CtlInfoHandle;
					try
					{
						method.Invoke(((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).EventObjInstance, methParams);
					}
					catch(Exception ex)
					{
						System.Exception eInner = ex.InnerException;
						if (eInner != null && eInner.Message.Length > 0)
						{
							lastErrorMsg = eInner.Message;
						}
						else if (ex.Message.Length > 0)
						{
							lastErrorMsg = ex.Message;
						}
						else
						{
							lastErrorMsg = "LoadEventHandlers Function Failed";
						}
						if (logging)
						{
							LogMessage(lastErrorMsg);
						}
						return (int)errorReturns.EVENT_HANDLERS_FAILED;
					}

					break;
				}
			}
		}
		lastErrorMsg = "No Error";
		return S_OK;
	}


	/// <summary>
	/// CLRControlModule::GetLastErrorMessage()
	/// returns the lastErrorMessage
	/// </summary>
	static string GetLastErrorMessage()
	{
		return lastErrorMsg;
	}



	/// <summary>
	/// CLRControlModule::GetModulePath()
	/// 
	/// Retrieves the Module information.
	/// 
	/// Currently looks for 3 different Modules: "acme","wrun32.exe","wrun32.dll"
	/// 
	/// </summary>
	static void GetModulePath()
	{
		string			procName;
		int				p;

		if (logging)
		{
			LogMessage("GetModulePath");
		}

		// Get the hInstance for the Module

		IntPtr modname = Marshal.StringToHGlobalAnsi("acme");
		// Tries three host module names in turn. Each failed name's buffer is freed before the
		// next is allocated, and the last one is freed at the end.
		uint moduleHandle = GetModuleHandle(modname);
		if ( moduleHandle == 0)
		{
			Marshal.FreeHGlobal(modname);
			modname = Marshal.StringToHGlobalAnsi("wrun32.exe");
			moduleHandle = GetModuleHandle(modname);
		}
		if ( moduleHandle == 0 )
		{
			Marshal.FreeHGlobal(modname);
			modname = Marshal.StringToHGlobalAnsi("wrun32.dll");
			moduleHandle = GetModuleHandle(modname);
		}

		// Get the Modue FullName.

		System.Text.StringBuilder modFullName = new System.Text.StringBuilder(256);
		// If none of the names is loaded, the handle is 0, and GetModuleFileName then returns the
		// path of the process executable. Its folder becomes moduleFilePath.
		GetModuleFileName((int)moduleHandle,modFullName,modFullName.Capacity);
		procName = modFullName.ToString();
		p = procName.LastIndexOf("\\");
		if ( p != -1 )
		{
			moduleFilePath = procName.Substring(0,p);
		}
		else
		{
			moduleFilePath = procName;
		}

		Marshal.FreeHGlobal(modname);
	}
    /// <summary>
	/// CLRControlModule::GetContainer(int ParentWindow, int inTop, int inLeft, int inRight, int inBottom,
	///                                ref int containerHandle)
	/// 
	///    returns S_OK  - The Container is defined..
	///    returns nonzero - The Container was not successfilly defined.
	///
	///    containerHandle will contain the container Handle (usually a hWnd)
	/// </summary>
	static int GetContainer( [ In] [MarshalAs(UnmanagedType.I4)] int ParentWindow, 
							 [ In] [MarshalAs(UnmanagedType.I4)] int inTop,
							 [ In] [MarshalAs(UnmanagedType.I4)] int inLeft, 
							 [ In] [MarshalAs(UnmanagedType.I4)] int inRight, 
							 [ In] [MarshalAs(UnmanagedType.I4)] int inBottom, 
							       ref int containerHandle )
	{
		object   obj   = ((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).ObjectInstance;
		// The instance must be a Control or null. A null cast is allowed, and the sizing below is
		// skipped.
		Control	 ctrl = (Control)obj;

		if (logging)
		{
			LogMessage("GetContainer");
		}

		if ( obj != null )
		{
			// The rectangle only grows to fit the control. Example: left 10, right 50 and a width
			// of 100 move right to 110.
			if ( inRight - inLeft < ctrl.Width)
			{
			 	inRight = ctrl.Width + inLeft;
			}
			if ( inBottom - inTop < ctrl.Height)
			{
			 	inBottom = ctrl.Height + inTop;
			}
		}

		((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).ContainerObj = new CContainment((IntPtr)ParentWindow, inTop, inLeft, inRight, inBottom);
		// The window handle is truncated to int, as the delegate signature requires.
		containerHandle  = (int)((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).ContainerObj.Handle;

		return S_OK;
	}

	/// <summary>
	/// CLRControlModule::LoadContainer(int containerHandle, int inTop, int inLeft, int inRight, int inBottom, 
	///                                ref int controlHandle)
	/// Results are returned in the object ref parm (SolbenorHandle) or an error message is set.
	/// 
	///    returns S_OK  - The Control was added to the Container..
	///    returns nonzero - A Container was not properly defined.
	///
	///    controlHandle will contain the control Handle (usually a hWnd)
	/// </summary>
	public static int LoadContainer( int containerHandle,int inTop,int inLeft, int inRight, int inBottom, 
							         ref int controlHandle)
	{
		object   obj    = ((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).ObjectInstance;
		IntPtr	 ctlwHnd = IntPtr.Zero;
		Control	 ctrl = (Control)obj;

		if (logging)
		{
			LogMessage("LoadContainer");
		}

		if ( obj != null )
		{
			if ( inRight - inLeft < ctrl.Width)
			{
			 	inRight = ctrl.Width + inLeft;
			}
			if ( inBottom - inTop < ctrl.Height)
			{
			 	inBottom = ctrl.Height + inTop;
			}
		}
		// GetContainer must have run for the current record first, since ContainerObj is used
		// without a check.
		ctlwHnd = ((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).ContainerObj.AddToContainer(ref obj,inTop,inLeft, inRight,inBottom);

		((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).ControlHandle	= (int)ctlwHnd;
		controlHandle	=  ((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).ControlHandle;

		// Newly embedded controls get focus on the lowest tab index.
		FocusFirstCTL();

		return S_OK;
	}


	/// <summary>
	/// CLRControlModule::SetCtlTab(int hWnd, int keyCode, int shifted, uint SolbenorHandle)
	/// 
	/// Actually tries to focus on the tab row based on what the 'hWnd' is and the havor
	/// of 'keyCode' and 'shifted'
	/// </summary>
	private static int SetCtlTab (int hWnd, int keyCode, int shifted, uint SolbenorHandle )
	{

		// Sentinel above any real TabIndex, so the first tab stop seen always becomes the lowest.
		int  maxTabIdx = 0x0fffffff;
		int  lastTabIdx  = -1;
		int	index;
		IEnumerator ctlEnum;

		if (logging)
		{
			LogMessage("SetCtlTab");
		}

		for(index = 0; index < CLRObjectData.Count; index++)
		{
			if ( ((CLRObjectRecord)CLRObjectData[index]).SolbenorHandle == SolbenorHandle )
			{
				CLRObjRecIndex = index;
				break;
			}
		}

		if ( index == CLRObjectData.Count )
		{
			return S_OK;
		}

		Control	ctlFind = null;
		Control	ctlwin32Focus = null;
		Control	container;
		Control	ctl = null;

		if (((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).ContainerObj == null || ((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).ContainerObj.Handle == IntPtr.Zero)
		{
			return S_OK;
		}

		// A zero window handle means no known current control, so focus starts over.
		if (hWnd == 0) // the caller had a null handle, just focus the first ctl
		{
			FocusFirstCTL();
			return S_OK;
		}

		// Get the actual control for the handle

		ctl =  Control.FromHandle((IntPtr)hWnd);
		// Windows not created by Windows Forms map to null and are left alone.
		if (ctl == null)
		{
			return S_OK;
		}
		lastTabIdx = ctl.TabIndex;

	   	ctlEnum = ((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).ContainerObj.Controls.GetEnumerator();
		if ( ctlEnum == null )
		{
			// something went wrong, maybe this is a console window since the handle returned was NULL
			return S_OK;
		}
		// Only the first child of the container, the embedded control, is searched. Its
		// descendants are the candidates.
		bool foundit = ctlEnum.MoveNext();
		container = (Control)ctlEnum.Current;

		if ( !container.HasChildren)
		{
			return S_OK;
		}

		ctlEnum = container.Controls.GetEnumerator();

		// TabZtree consumes the enumerator itself, so this loop makes a single pass.
		while( foundit )
		{
			foundit = ctlEnum.MoveNext();
 			if (foundit)
			{
				TabZtree(ctlEnum, ref lastTabIdx, ref maxTabIdx, ref ctlFind,ref ctlwin32Focus, keyCode, shifted);
			}
		}

 		if ( ctlwin32Focus != null )
		{
			ctlwin32Focus.Focus();
		}
		else if (ctlFind != null)
		{
			ctlFind.Focus();
			// 1 tells the caller no tab stop lay in the requested direction, and focus went to the
			// lowest-index stop instead.
			return 1;
		}
		return S_OK;
	}


	/// <summary>
	/// CLRControlModule::ExecFunction(uint SolbenorHandle, string ObjectIdentifier, string UserID,
	///                                ref object[] Items, int[] passType,  int passTypeSize)
	/// 
	///   returns 0 if there are no return values
	///   returns 1 if there are return values ( Items[0] has the return value ) 
	///   returns <0 - Either a marshal error, or a method error, or ! a userid error
	///	 
	/// Results are returned in the object ref Items[].
	/// 
	/// Executes a method. 
	/// Handles fields and properties too
	/// 
	/// There is special code in this method that makes up for how the caller sends variable names.
	/// If you don't understand how this works, don't touch it until you find out.
	/// 
	/// </summary>
	private static int ExecFunction(uint SolbenorHandle, string ObjectIdentifier,
									   string UserID,
									   [In, Out] [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref object[] Items,
									   int[] passType, int passTypeSize )
	{
		object[]	methParams = new object[1];
		MethodInfo	methCall = null;
		MethodInfo[] methlist = null;
		string		methodName = null ;
		int			index;
		bool propertyCall;
		AssemBio bio = null;
		FieldInfo	field;
		string		fieldName = "";
		object[]	results = new object[1];
		Type		tp; 

		if (logging)
		{
			LogMessage("ExecFunction: " + ObjectIdentifier);
		}

		//
		//  Find out which object we care about 
		//
		for ( index = 0; index < CLRObjectData.Count; index++ )
		{
			if ( ((CLRObjectRecord)CLRObjectData[index]).SolbenorHandle == SolbenorHandle )
			{
				CLRObjRecIndex = index;
				break;
			}
		}

		if ( index == CLRObjectData.Count)
		{
			if (logging)
			{
				LogMessage("Object not found");
			}
			lastErrorMsg = "Internal error: Object not found";
			return (int)errorReturns.OBJECT_NOT_FOUND;
		}

		// resolve all SolbenorObj references to a real syrstem object reference

		for (int i = 0; i < Items.Length; i++)
		{
			// Entries with these pass types arrive as a handle number. It is swapped for the
			// object recorded under that handle, or for null when no record matches.
			if (passType[i] == 69 || passType[i] == 16453)
			{
				uint hSolbenorObj = System.Convert.ToUInt32(Items[i]);
				Items[i] = null;
				for (int j = 0; j < CLRObjectData.Count; j++)
				{
					if (((CLRObjectRecord)CLRObjectData[j]).SolbenorHandle == hSolbenorObj)
					{
						Items[i] = ((CLRObjectRecord)CLRObjectData[j]).ObjectInstance;

						break;
					}
				}
			}
		}

		CLRObjectRecord objRec    =  (CLRObjectRecord)CLRObjectData[CLRObjRecIndex];

		if (logging)
		{
			DumpCLRObjectRecord("Found object", objRec);
		}

		ObjectIdentifier = ObjectIdentifier.Replace('-','_');
		propertyCall = ObjectIdentifier.IndexOf("garrerenfld_get_") == 0 ||
						ObjectIdentifier.IndexOf("garrerenfld_set_") == 0;

		if ( !propertyCall )
		{
			//Execute a method

			if (logging)
			{
				LogMessage("Executing method " + ObjectIdentifier + " in " + objRec.ProgID_Class + " (" + SolbenorHandle + ")");
			}

			// Records from LoadEntity carry an assembly and use AssemBio matching. Records created
			// for returned objects carry only an instance and use plain reflection below.
			if (objRec.AssemblyHandle != null)
			{
				bio = new AssemBio(objRec.AssemblyHandle,objRec.ModuleHandle);
				bio.FindMethod(objRec.ProgID_Class, ObjectIdentifier, ref Items);
			}
			else
			{
				Type objType = null;

				if (Items.Length > 0)
				{
					// The runtime types of the items build the signature that GetMethod matches
					// exactly; a null item stands as object.
					Type[] types = new Type[Items.Length];
					for (int i = 0; i < Items.Length; i++)
					{
						Type itemType = Items[i] == null ? typeof(object) : Items[i].GetType();
						// Pass types above 16000 are looked up as by-reference parameters, so the
						// method signature must use ref or out for that position.
						if (passType[i] > 16000)
						{
							//Ref call
							types[i] = itemType.MakeByRefType();
						}
						else
						{
							types[i] = itemType;
						}
					}
					objType = objRec.ObjectInstance.GetType();
					methlist = objType.GetMethods();
					foreach (MethodInfo m in methlist)
					{
						// The name is first matched ignoring case to recover the declared
						// spelling. GetMethod then needs an exact name plus exact parameter types.
						// Overloads beyond the first name match are told apart only by those
						// types.
						if (string.Compare(ObjectIdentifier, m.Name, true) == 0)
						{
							methodName = m.Name;
							break;
						}
					}
					ObjectIdentifier = methodName;

					if (ObjectIdentifier != null)
					{
 						methCall = objType.GetMethod(ObjectIdentifier, types);
					}
				}
				else
				{
					objType = objRec.ObjectInstance.GetType();
					methlist = objType.GetMethods();
					foreach (MethodInfo m in methlist)
					{
						if (string.Compare(ObjectIdentifier, m.Name, true) == 0)
						{
							methodName = m.Name;
							break;
						}
					}
					ObjectIdentifier = methodName;
					if (ObjectIdentifier != null)
					{
 						methCall = objType.GetMethod(ObjectIdentifier, Type.EmptyTypes);
					}
				}
			}

			if ( (methCall != null) || (bio != null && bio.MethodFound) )
			{
				try
				{
					if ( Items.Length != 0 )
					{
						if (logging)
						{
							LogMessage("Executing method with parameters");
						}

						if (objRec.AssemblyHandle != null)
						{
							results[0] = bio.MatchedMethod.Invoke(objRec.ObjectInstance,Items);
						}
						else
						{
							results[0] = methCall.Invoke(objRec.ObjectInstance,Items);
						}
					}
 					else
					{
						if (logging)
						{
							LogMessage("Executing method without parameters");
						}

						if (objRec.AssemblyHandle != null)
						{
							results[0] = bio.MatchedMethod.Invoke(objRec.ObjectInstance,null);
						}
						else
						{
							results[0] = methCall.Invoke(objRec.ObjectInstance,null);
						}
					}
					   
					if (logging)
					{
						if (results[0] == null)
						{
							LogMessage("Method returned: null");
						}
						else
						{
							LogMessage("Method returned: " + results[0].ToString());
						}
					}
			   }
				catch(Exception ex)
				{
					System.Exception eInner = ex.InnerException;
					if (eInner != null && eInner.Message.Length > 0)
					{
						lastErrorMsg = eInner.Message;
					}
					else if (ex.Message.Length > 0)
					{
						lastErrorMsg = ex.Message;
					}
				    else
				    {
						lastErrorMsg = "Method Failed: " + ObjectIdentifier;
				    }
					if (logging)
					{
						LogMessage(lastErrorMsg);
					}
					return (int)errorReturns.METHOD_FAILED;
				}
 			}
			else
			{
				if (objRec.AssemblyHandle != null)
				{
					lastErrorMsg = bio.ErrorDescription;
					// The get_ and set_ markers are removed so the message names the member as the
					// runtime knows it.
					if (ObjectIdentifier.IndexOf("get_")>=0)
					{
						lastErrorMsg = lastErrorMsg.Replace("get_", null);
					}
					else if (ObjectIdentifier.IndexOf("set_")>=0)
					{
						lastErrorMsg = lastErrorMsg.Replace("set_", null);
					}
				}
				else
				{
					lastErrorMsg = "Could not find class method. Verify Method names are case sensitive and parameter information matches";
				}
				if (logging)
				{
					LogMessage(lastErrorMsg);
				}
				return (int)errorReturns.METHOD_NOT_FOUND;
			}
		}
		else
		{
			//
			// The caller added a prefix to the field name indicating whether to get or set it.
			// Strip it off.
			//
			if (logging)
			{
				LogMessage("Accessing property " + ObjectIdentifier + " in " + objRec.ProgID_Class + " (" + SolbenorHandle + ")");
			}

			try 
			{
 				if ( ObjectIdentifier[16] == '@' )
				{
						fieldName = ObjectIdentifier.Substring(17);
				}
				else
				{
					fieldName = ObjectIdentifier.Substring(16);
				}
				tp = objRec.ObjectInstance.GetType();
				// Only public instance fields are searched, ignoring case. If no field matches,
				// the call still succeeds, and results stays null.
				field = tp.GetField(fieldName,BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
			  
				if ( field != null )
			   {
					// The set prefix with a non-null Items[0] stores it in the field. Otherwise
					// the field is read into results.
					if (Items[0] != null && ObjectIdentifier.IndexOf("garrerenfld_set_") == 0)
					{
						field.SetValue(objRec.ObjectInstance,Items[0]);
					}
					else
					{
						results[0] = field.GetValue(objRec.ObjectInstance);
					}
				}
			}
			catch(Exception ex)
			{
				System.Exception eInner = ex.InnerException;
				if (eInner != null && eInner.Message.Length > 0)
				{
					lastErrorMsg = eInner.Message;
				}
				else if (ex.Message.Length > 0)
				{
					lastErrorMsg = ex.Message;
				}
				else
				{
					lastErrorMsg = "Field Failed: " + fieldName;
				}
				if (logging)
				{
					LogMessage(lastErrorMsg);
				}
				return (int)errorReturns.METHOD_FAILED;
			}
		}
		// now look at the USerID, marshal the results if need be.

		if ( objRec.MrMarshalObj == null)
		{
			// The parameter store is created once per record and reused. CLRObjRecIndex still
			// points at objRec here, which InstantiateMarshal and InitMarshal rely on.
			if (InstantiateMarshal() == false )
			{
				if (logging)
				{
					LogMessage("Unable to marshal");
				}
				return (int)errorReturns.METHOD_FAILED;
			}
		}
		// Init runs before any AddParm, so parameters from the previous call are dropped. The
		// order below is the order the caller reads them back: every item, then the result last,
		// then MakeShare.
		InitMarshal(ref UserID);

		for(int i = 0; i < Items.Length; i++)
		{
			methParams[0] = Items[i];
			if (AddMarshalParams(objRec.MrMarshal,objRec.MrMarshalObj,methParams) != S_OK)
			{
				return (int)errorReturns.METHOD_FAILED;
			}
		}
		if (AddMarshalParams(objRec.MrMarshal,objRec.MrMarshalObj,results) != S_OK)
		{
			return (int)errorReturns.METHOD_FAILED;
		}
		MarshalMakeShare(objRec.MrMarshal,objRec.MrMarshalObj);
		lastErrorMsg = "No Error";

		// Returns 1 only when the result is a non-primitive object. AddMarshalParams has already
		// stored such a result as a new handle. Primitives, strings, DateTime and null give 0.
		if ( results[0] != null  && Type.GetTypeCode(results[0].GetType()) == TypeCode.Object)
		{
			return (int)errorReturns.RETURN_IS_OBJECT;
		}
		return S_OK;
	}

	/// <summary>
	/// CLRControlModule::InstantiateMarshal
	/// Used to get the marshal object or dll and assign it to a variable
	/// </summary>
	private static bool InstantiateMarshal()
	{
		if (logging)
		{
			LogMessage("InstantiateMarshal");
		}

		try
		{
			((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).MrMarshal = Type.GetTypeFromProgID("Marshal.ParmStore.1",true);
			((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).MrMarshalObj = Activator.CreateInstance(((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).MrMarshal);
		}
		catch(Exception ex)
		{
			System.Exception eInner = ex.InnerException;
			if (eInner != null && eInner.Message.Length > 0)
			{
				lastErrorMsg = eInner.Message;
			}
			else if (ex.Message.Length > 0)
			{
				lastErrorMsg = ex.Message;
			}
			else
			{
				lastErrorMsg = "Failed To Instantiate Marshal.ParmStore.1";
			}
			if (logging)
			{
				LogMessage(lastErrorMsg);
			}
			return false;
		}
		lastErrorMsg = "No Error";
		return true;
		
	}
	/// <summary>
	/// CLRControlModule::InitMarshal
	/// Passes UserID info ( if any ) to the marshal. 
	/// Initializes the marshal object. 
	/// Removes AddParms and GetParms from previous executions
	/// </summary>
	private static bool InitMarshal (ref string UserID)
	{
		object[]	methParams = new object[1];

		// The user ID is passed to the parameter store's Init on every call.
		methParams[0] = UserID.ToString();

		((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).MrMarshal.InvokeMember("Init",BindingFlags.InvokeMethod,null,
						   ((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).MrMarshalObj,methParams);

		if (logging)
		{
			LogMessage("InitMarshal");
		}

	return true;
	}
	/// <summary>
	/// CLRControlModule::AddMarshalParams
	/// Passes an objects reference over to the marshal. Passes all other data 
	/// directly onwards
	/// </summary>
	private static int AddMarshalParams(Type MrMarshal, object MrMarshalObj,object[] args)
	{
		Type itemType;
		object[] methParams = new object[1];
		TypeCode tc = TypeCode.Empty;

		if (logging)
		{
			LogMessage("AddMarhslParams");
		}
		methParams[0] = args[0];
		if ( args[0] != null)
		{
			itemType = args[0].GetType();
			tc = Type.GetTypeCode(itemType);
		}

		switch(tc)
		{
		  // Objects cannot cross to the runtime, so each one gets a new record and handle. The
		  // handle is also listed under the current record, so disposing that record releases it
		  // too. The same object passed twice gets two handles.
		  case TypeCode.Object:
				CLRObjectRecord rec = new CLRObjectRecord();
				CLRObjId++;

 				if (((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).storedObjects == null)
				{
 					((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).storedObjects = new ArrayList();
				}
				((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).storedObjects.Add((int)CLRObjId);
				rec.SolbenorHandle = CLRObjId;
				rec.ObjectInstance = args[0];
				CLRObjectData.Add(rec);
				// The runtime receives the handle number in place of the object.
				methParams[0] = rec.SolbenorHandle;
				break;
		  // A null argument is passed through as null.
		  case TypeCode.Empty:
				 break;
		  case TypeCode.DBNull:
				break;
		  case TypeCode.Boolean:
		  case TypeCode.Char:
		  case TypeCode.SByte:
		  case TypeCode.Byte:
		  case TypeCode.Int16:
		  case TypeCode.UInt16:
		  case TypeCode.Int32:
		  case TypeCode.UInt32:
		  case TypeCode.Int64:
		  case TypeCode.UInt64:
		  case TypeCode.Single:
		  case TypeCode.Double:
		  case TypeCode.Decimal:
		  case TypeCode.DateTime:
		  case TypeCode.String:
				break;
		  default:
				methParams[0] = null;
				break;
		}

		try 
		{
			MrMarshal.InvokeMember("AddParm",BindingFlags.InvokeMethod,null,MrMarshalObj,methParams);
		}
		catch(Exception ex)
		{
			System.Exception eInner = ex.InnerException;
			if (eInner != null && eInner.Message.Length > 0)
			{
				lastErrorMsg = eInner.Message;
			}
			else if (ex.Message.Length > 0)
			{
				lastErrorMsg = ex.Message;
			}
			else
			{
				lastErrorMsg = "AddMarshalParams Failed";
			}
			return (int)errorReturns.METHOD_FAILED;
		}

	return S_OK;
	}
	
	/// <summary>
	/// CLRControlModule::MarshalMakeShare
	///  Initiates the Marshal Share Operation between NT and the Invoker
	/// </summary>
	private static int MarshalMakeShare(Type MrMarshal, object MrMarshalObj)
	{
		// Publishes the collected parameters to the runtime. It must come after the last AddParm.
		MrMarshal.InvokeMember("MakeShare",BindingFlags.InvokeMethod,null,MrMarshalObj,null);

		if (logging)
		{
			LogMessage("MarhalMakeShare");
		}

		return S_OK;
	}

	/// <summary>
	/// CLRControlModule::FocusFirstCTL()
	///  Gives focus to the first control in a container
	/// </summary>
	static int FocusFirstCTL()
	{
		int  maxTabIdx = 0x0fffffff;
		int  lastTabIdx  = -1;
		IEnumerator ctlEnum;
		bool foundit;
	
		if (logging)
		{
			LogMessage("FocusFirstCTL");
		}

		if (((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).ContainerObj == null || ((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).ContainerObj.Handle == IntPtr.Zero)
		{
			return S_OK;
		}

		Control	ctlFind = null;
		Control	ctlwin32Focus = null;
		Control container;

	   	ctlEnum = ((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).ContainerObj.Controls.GetEnumerator();
		if ( ctlEnum == null )
		{
			// something went wrong, maybe this is a console window since the handle returned was NULL
			return S_OK;
		}

		foundit = ctlEnum.MoveNext();
		container = (Control)ctlEnum.Current;

		if ( !container.HasChildren)
		{
			return S_OK;
		}

		ctlEnum = container.Controls.GetEnumerator();

		while( foundit )
		{
			foundit = ctlEnum.MoveNext();
			if (foundit)
			{
				// Tab unshifted with lastTabIdx -1 makes every tab stop a candidate, so the
				// lowest index wins.
				TabZtree(ctlEnum, ref lastTabIdx, ref maxTabIdx, ref ctlFind,ref ctlwin32Focus, (int)Keys.Tab, 0);
			}
		}

		if ( ctlFind != null)
		{
		   ctlFind.Focus();
		}
		return S_OK;
	}

	/// <summary>
	/// CLRControlModule:TabZtree(IEnumrator ctlEnum, ref int lastTabIdx, ref int firstTabidx,
	///                             ref Control firstTabCtl,ref Control focusCtl, int keyCode, int shifted)
	/// Walks the control tree looking for the first and the next tab stop
	/// </summary>
	private static void TabZtree(IEnumerator ctlEnum, ref int lastTabIdx, ref int firstTabidx,
                                       ref Control firstTabCtl,ref Control focusCtl,int keyCode, int shifted)
	{
		bool gotone = true;
		Control ctl = null;

		if ( logging )
		{
			LogMessage("TabZtree");
		}
		while (gotone)
		{
			ctl = (Control)ctlEnum.Current;
			if ( ctl.HasChildren)
			{
				// Children are visited before the control itself is tested, with an enumerator
				// of their own, so this level's enumerator keeps its place.
				IEnumerator childEnum = ctl.Controls.GetEnumerator();
				childEnum.MoveNext();
				TabZtree(childEnum,ref lastTabIdx, ref firstTabidx, ref firstTabCtl, ref focusCtl, keyCode, shifted);
			}
			if ( ctl.TabStop)
			{
				
				// Forward: keeps the smallest TabIndex above the current one.
				if ( (int)Keys.Tab == keyCode && shifted == 0 )    // go from low to high ( from 0 )
				{
					if ( ctl.TabIndex > lastTabIdx )
					{
						if ( focusCtl != null )
						{
							if (focusCtl.TabIndex > ctl.TabIndex ) // you will hit the last one going up
							{
								focusCtl = ctl;
							}
						}
						else
						{
							focusCtl = ctl;
						}
					}
	  
					// In both directions the lowest-index tab stop is tracked as the fallback
					// target. Key codes other than Tab select nothing.
					if ( ctl.TabIndex < firstTabidx)
					{
						firstTabidx = ctl.TabIndex;
						firstTabCtl = ctl;
					}
				}
				else if ( (int)Keys.Tab == keyCode && shifted == 1 )  // go from high down to low ( to 0 )
				{
					// Backward: keeps the largest TabIndex below the current one.
					if ( ctl.TabIndex < lastTabIdx )
					{
						if ( focusCtl != null )
						{
							if (focusCtl.TabIndex < ctl.TabIndex ) // you will hit the last one going up
							{
								focusCtl = ctl;
							}
						}
						else
						{
							focusCtl = ctl;
						}
					}
	  
					if ( ctl.TabIndex < firstTabidx)
					{
						firstTabidx = ctl.TabIndex;
						firstTabCtl = ctl;
					}
				}
			}


			gotone = ctlEnum.MoveNext();   // go up
		}

		return;
	}

	/// <summary>
	/// CLRControlModule::releaseStoredObjects(ArrayList objIdList)
	/// Used to release objects that are no longer needed
	/// </summary>
	private static void releaseStoredObjects(ArrayList objIdList)
	{
		int i;

		if (logging)
		{
			LogMessage("releaseStoredObjects");
		}

		if (objIdList == null)
		{
			return;
		}

		// Walks the handles listed under a record, clears each child instance, and recurses into
		// that child's own list. This moves CLRObjRecIndex to the last child visited.
		foreach(int lx in objIdList)
		{
		 for(i = 0;i < CLRObjectData.Count;++i)
		 {
				if ( ((CLRObjectRecord)CLRObjectData[i]).SolbenorHandle == lx )
				{
					CLRObjRecIndex = i;
					break;
				}
		 }
		 if ( i == CLRObjectData.Count )
		 {
			// The first handle without a record ends the whole release, including the remaining
			// entries in this list.
			return;
		 }

		 ((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).ObjectInstance = null;
		 releaseStoredObjects(((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).storedObjects);

		}
	
	}

	private static void InitLogging()
	{
		try
		{
			if ( traceFileName.Length == 0 )
			{
				// The trace file lives in the current working directory. It is truncated on every
				// StartUp.
				traceFileName = System.IO.Directory.GetCurrentDirectory();

				if (!traceFileName.EndsWith("\\"))
				{
					traceFileName += "\\";
				}

				traceFileName += "NetTraceFile.txt";
			}

			Stream traceFile     = new FileStream(traceFileName,FileMode.Create);
			TextWriter tWriter   = new StreamWriter(traceFile);
			tWriter.WriteLine("CLR Control Module - logging begins " + DateTime.Now.ToString());
			tWriter.Close();
			traceFile.Close();
		}
		catch (Exception ex)
		{
			MessageBox.Show(ex.Message);
			logging = false;
		}
	}

	private static void LogMessage(string Message)
	{	
		// The file is opened and closed for each message, so the trace is complete up to the last
		// call even if the process ends abruptly. LogMessage must only run after InitLogging has
		// set traceFileName.
		Stream traceFile = new FileStream(traceFileName,FileMode.Append);
		TextWriter tWriter   = new StreamWriter(traceFile);

		tWriter.WriteLine(Message);

		tWriter.Close();
		traceFile.Close();
	}

}   // class CLRControlModule
}   // namespace CLRCtlModule
