/*
 * Exposes to COM a loader that brings a .NET assembly into the process, creates one object from
 * it, and then calls that object's methods or reads and writes its public fields by name.
 * LoadEntity picks the assembly and, optionally, a module. LoadNameSpaceClass creates the object
 * and may hook a callback object from a per-class event DLL. ExecFunction invokes a member and
 * pushes each argument and the result into a late-bound parameter store. GetContainer and
 * LoadContainer place the loaded Control into a CContainment window, and FocusFirstCTL, SetCtlTab
 * and TabZtree walk its control tree to move focus. State passes between calls through fields, so
 * the calls depend on that order; failures return negative errorReturns codes and keep their text
 * for GetLastErrorMessage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Text;
using System.Configuration;
using System.Reflection;
using System.Windows.Forms;
using System.IO;
using System.Security.Policy;


/// <summary>
/// Sequential layout keeps the four ints in declared order, so the struct lines up with a native
/// left, top, right, bottom rectangle.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct windowRect
{
    public int left;
    public int top;
    public int right;
    public int bottom;
}
/// <summary>
/// Load Types available to load Assembly
/// </summary>
public enum loadTypes
{
    /// <summary>
    /// Each value is a distinct power of two so that LoadEntity can OR them together into one set
    /// of flags describing which name parts were supplied.
    /// </summary>
    ASSEMBLY = 1,
    STRONG = 2,
    VERSION = 4,
    CULTURE = 8,
    EVIDENCE = 16,
    FILEPATH = 32
};

/// <summary>
/// Error codes used by LoadEntity, LoadNameSpaceClass,
/// and ExecFunction
/// </summary>
public enum errorReturns
{
    /// <summary>
    /// All codes are negative, so a caller can treat 0 as success and any value below zero as a
    /// failure whose text is in GetLastErrorMessage.
    /// </summary>
    ASSEMBLY_NAME_INVALID = -1,
    METHOD_NOT_FOUND = -2,
    ASSEMBLY_NOT_FOUND = -3,
    NAMESPACE_CLASS_NOT_FOUND = -4,
    NAMESPACE_CLASS_FAILED = -5,
    METHOD_FAILED = -6
}

namespace JaltaBex
{
    [Guid("EB7A2A6C-A848-3E75-9027-6FB42D84C919")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public partial class IJaltaBex
    {
        [DllImport("Kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        static extern unsafe int GetModuleFileName(uint handle, char* lpName, uint size);

        [DllImport("Kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        static extern uint GetModuleHandle(IntPtr pModName);

        [DllImport("Kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        static extern unsafe bool SetCurrentDirectory(char* pPath);

        /// <summary>
        /// LoadEntity sets assy and loadedModule, and LoadNameSpaceClass sets loadedObject and
        /// ProgID_Class; ExecFunction, GetContainer and LoadContainer then read them, so these
        /// fields always reflect the most recent successful load.
        /// </summary>
        private System.Reflection.Assembly assy;
        private CContainment containerObj;
        private string errClassNotFound;
        private Type eventType;
        /// <summary>
        /// Read only when the parameter store is first created, so SetRuntime64Bit has to be called
        /// before the first ExecFunction to have any effect.
        /// </summary>
        private bool bIs64bit;
        private string lastErrorMsg;
        private Object loadedEventObj;
        private Module loadedModule;
        private Object loadedObject;
        /// <summary>
        /// Created lazily by InstantiateMarshal on the first ExecFunction and reused for every
        /// later call.
        /// </summary>
        private Type MrMarshal;
        private Object MrMarshalObj;
        private string moduleFilePath;
        private string ProgID_Class;
        /// <summary>
        /// Folders searched for a class's event DLL, in order; a null entry marks the end of the
        /// list, so at most 64 folders fit.
        /// </summary>
        private string[] eventPaths = new string[64];

        public IJaltaBex() 
        {
            string p;
            Stream fs = null;

            assy = null;
            containerObj = null;
            errClassNotFound = "Namespace - Class Not Found ";
            loadedEventObj = null;
            loadedModule = null;
            MrMarshalObj = null;
            GetModulePath();
            p = moduleFilePath;
            p += @"\VarCallBack.dll";
            //If VarCallback.dll registered, go ahead and make sure Activation context is setup previous to Windows Initialization
            try
            {
                // Loading VarCallBack.dll from the module folder is only attempted; any failure is
                // swallowed so construction always continues.
                Activator.CreateInstanceFrom(p, null);
            }
            catch { };
            TextReader tr = null;
            // If NetEvents.ini cannot be opened, this single entry stays and the module folder is
            // the only place searched for event DLLs.
            this.eventPaths[0] = moduleFilePath;
            if (moduleFilePath.Length != 0)
            {
                p = moduleFilePath;
                p += "\\NetEvents.ini";
                try
                {
                    fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.Read);
                    tr = new StreamReader(fs);
                    int x;
                    // Each line of NetEvents.ini fills one slot. With a two-line file, slots 0 and
                    // 1 get the lines, ReadLine returns null at slot 2, and slot 2 is then
                    // overwritten with the module folder as a final fallback.
                    for (x = 0; x < eventPaths.Length; x++)
                    {
                        eventPaths[x] = tr.ReadLine();
                        if (eventPaths[x] == null)
                        {
                            tr.Close();
                            fs.Close();
                            break;
                        }
                    }
                    // When the loop fills all 64 slots without reaching end of file, no fallback
                    // folder is appended, and only an error text is recorded.
                    if (x == eventPaths.Length)
                    {
                        this.lastErrorMsg = "EventIni path array max exceeded ";
                        this.lastErrorMsg += eventPaths.Length.ToString();
                    }
                    else
                        this.eventPaths[x] = this.moduleFilePath;
                }
                catch (EndOfStreamException)
                {
                    tr.Close();
                    fs.Close();
                }
                catch (Exception)
                {   
                }
                finally
                {
                    if (fs != null)
                        fs.Close();
                }
            }
        }

        public void JaltaBexDispose()
        {
            Object[] parameters = new Object[1];
            if (this.loadedEventObj != null)
            {
                // UnHookHandlers receives the same loaded object that SetupHandlers received in
                // LoadEventHandlers, pairing the hook with its release.
                MethodInfo method = this.eventType.GetMethod("UnHookHandlers");
                parameters[0] = this.loadedObject;
                method.Invoke(this.loadedEventObj, parameters);
                this.loadedEventObj = null;
            }
            if (this.containerObj == null)
                return;
            try
            {
                // Errors while tearing down the container are recorded in lastErrorMsg instead of
                // being thrown back to the COM caller.
                this.containerObj.Scrapit();
                GC.SuppressFinalize(this.containerObj);
                this.containerObj = null;
            }
            catch (Exception x)
            {
                Exception inner = x.InnerException;
                if (inner != null && inner.Message.Length > 0)
                    this.lastErrorMsg = inner.Message;
                else if(x.Message.Length > 0)
                    this.lastErrorMsg = x.Message;
                else
                    this.lastErrorMsg = "JaltaBexDispose Failed";
            }
        } //End JaltaBexDispose


        /// <summary>
        /// Selects which parameter store ProgID InstantiateMarshal uses; it has no effect once the
        /// store exists.
        /// </summary>
        public void SetRuntime64Bit(bool b64bit)
        {
            this.bIs64bit = b64bit;
        }//End SetRuntime64Bit


        public string GetLastErrorMessage()
        {
            return this.lastErrorMsg;
        }//End GetLastErrorMessage


        public int LoadEntity(string assemblyName, 
            string strongName,
            string filePath, 
            string assemblyVersion, 
            string culture, 
            string evidence, 
            string moduleName)
        {
            AssemblyName aName = new AssemblyName();
            StringBuilder sb = new StringBuilder(256);
            string separator = ", ";
            int i, j;
            loadTypes ltype = 0;
            string displayName;
            string subfilePath;
            byte[] key = new byte[8];
            byte highNibble;
            string cmpModuleName;
            int ipublickey = 0;

            //LoadType is filepath and it has been supplanted by data from IGarreren.ini
            if (filePath.Length > 0)
            {
                // AssemblyXML has three outcomes here: a direct file path, which is loaded as-is
                // and returns at once; an error text, which fails with ASSEMBLY_NOT_FOUND; or name
                // parts, which replace the caller's arguments before the usual name-based load
                // below.
                AssemblyXML axml = new AssemblyXML(filePath);
                //It did not have AssemblyValues ( AssemblyName,publicKeyToken etc. )
                if (axml.filePath.Length > 0)
                {
                    // LoadFrom throws rather than return null when the file is missing.
                    try
                    {
                        // A successful direct load clears loadedModule, so LoadNameSpaceClass then
                        // searches the whole assembly.
                        assy = Assembly.LoadFrom(axml.filePath);
                    }
                    catch (Exception x)
                    {
                        this.lastErrorMsg = x.Message;
                        return (int)errorReturns.ASSEMBLY_NOT_FOUND;
                    }
                    if (assy == null)
                    {
                        this.lastErrorMsg = axml.Assembly + " Assembly not found";
                        return (int)errorReturns.ASSEMBLY_NOT_FOUND;
                    }
                    // The whole assembly is searched, not a module chosen by an earlier load.
                    loadedModule = null;
                    return 0;
                }
                else if (axml.lastErrorMsg != null && axml.lastErrorMsg.Length > 0)
                {
                    this.lastErrorMsg = axml.lastErrorMsg;
                    return (int)errorReturns.ASSEMBLY_NOT_FOUND;
                }
                // Only non-empty values from the XML replace the caller's arguments, so an empty
                // XML field keeps what the caller passed.
                if (axml.Assembly.Length > 0)
                    assemblyName = axml.Assembly;
                if (axml.StrongName.Length > 0)
                    strongName = axml.StrongName;
                if (axml.Version.Length > 0)
                    assemblyVersion = axml.Version;
                if (axml.Culture.Length > 0)
                    culture = axml.Culture;
                // Clearing filePath leaves the rest of the method working only from the name
                // parts.
                filePath = "";
            }
            if (assemblyName.Length > 0)
            {
                ltype |= loadTypes.ASSEMBLY;
                // Hyphens become underscores, and that changed name is used for both the display
                // name and the fallback file name.
                assemblyName = assemblyName.Replace('-', '_');
                aName.Name = assemblyName;
            }
            j = 0;
            ipublickey = 0;
            if (strongName.Length > 0)
            {
                ltype |= loadTypes.STRONG;
                highNibble = 0;
                for (i = 0; i < strongName.Length; i++)
                {
                    j = i % 2;
                    switch (strongName[i])
                    {
                    case 'a':
                        if (j == 0)
                        {
                            highNibble = 0xa0;
                            continue;
                        }
                        key[ipublickey++] = (byte)(highNibble | 0x0a);
                        break;
                    case 'b':
                        if (j == 0)
                        {
                            highNibble = 0xb0;
                            continue;
                        }
                        key[ipublickey++] = (byte)(highNibble | 0x0b);
                        break;
                    case 'c':
                        if (j == 0)
                        {
                            highNibble = 0xc0;
                            continue;
                        }
                        key[ipublickey++] = (byte)(highNibble | 0x0c);
                        break;
                    case 'd':
                        if (j == 0)
                        {
                            highNibble = 0xd0;
                            continue;
                        }
                        key[ipublickey++] = (byte)(highNibble | 0x0d);
                        break;
                    case 'e':
                        if (j == 0)
                        {
                            highNibble = 0xe0;
                            continue;
                        }
                        key[ipublickey++] = (byte)(highNibble | 0x0e);
                        break;
                    case 'f':
                        if (j == 0)
                        {
                            highNibble = 0xf0;
                            continue;
                        }
                        key[ipublickey++] = (byte)(highNibble | 0x0f);
                        break;
                    default:
                        if (j == 0)
                        {
                            highNibble = (byte)strongName[i];
                            highNibble &= 0x0f;
                            highNibble <<= 4;
                            continue;
                        }
                        key[ipublickey++] = (byte)(highNibble | (strongName[i] & 0x0f));
                        break;

                    }
                }
                aName.HashAlgorithm = System.Configuration.Assemblies.AssemblyHashAlgorithm.SHA1;
                aName.SetPublicKeyToken(key);
            }
            if (assemblyVersion.Length > 0)
            {
                ltype |= loadTypes.VERSION;
                aName.Version = new Version(assemblyVersion);
            }

            if (culture.Length > 0)
                ltype |= loadTypes.CULTURE;
            if ((ltype & (loadTypes.STRONG | loadTypes.CULTURE | loadTypes.VERSION)) > 0)
            {
                // The display name lists only the parts that were given: the loader rejects an
                // empty Version or publicKeyToken.
                sb.Append(assemblyName);
                if (assemblyVersion.Length > 0)
                {
                    sb.Append(separator);
                    sb.Append("Version="); sb.Append(assemblyVersion);
                }
                if (strongName.Length > 0)
                {
                    sb.Append(separator);
                    sb.Append("publicKeyToken="); sb.Append(strongName);
                }
                if (culture.Length > 0)
                {
                    sb.Append(separator);
                    sb.Append("culture="); sb.Append(culture);
                }
                displayName = sb.ToString();
                // The display name is parked in lastErrorMsg so that the "Assembly not found" text
                // appended on a later failure names what was tried.
                this.lastErrorMsg = sb.ToString();
            }
            else
            {
                displayName = assemblyName;
                this.lastErrorMsg = assemblyName;
            }
            // Assembly.Load throws when it cannot resolve the name; <module folder>\<name>.dll is
            // tried next.
            try
            {
                // An exception is treated the same as a null result, so both lead to the file
                // fallback.
                assy = Assembly.Load(displayName);
            }
            catch (Exception)
            {
                assy = null;
            }
            if (assy == null)
            {
                // The fallback looks for <name>.dll directly in the module folder, using the
                // underscore form of the name.
                subfilePath = moduleFilePath + "\\" + assemblyName + ".dll";
                try
                {
                    assy = Assembly.LoadFrom(subfilePath);
                }
                catch (Exception x)
                {
                    Exception inner = x.InnerException;
                    if (inner != null && inner.Message.Length > 0)
                        this.lastErrorMsg = inner.Message;
                    else if (x.Message.Length > 0)
                        this.lastErrorMsg = x.Message;
                    else
                        this.lastErrorMsg = "Assembly not found " + subfilePath;
                    return (int)errorReturns.ASSEMBLY_NOT_FOUND;
                }
                if (assy == null)
                {
                    this.lastErrorMsg += " Assembly not found";
                    return (int)errorReturns.ASSEMBLY_NOT_FOUND;
                }
            }
            aName = assy.GetName();
            cmpModuleName = aName.CodeBase;
            i = cmpModuleName.LastIndexOf('/');
            if (i != -1)
                cmpModuleName = cmpModuleName.Substring(++i);
            // A module is loaded only when it is named and differs, ignoring case, from the
            // assembly's own file. Otherwise the whole assembly is searched.
            loadedModule = null;
            // With moduleName "lib.DLL" and an assembly file "Lib.dll", the case-insensitive
            // compare matches, so no module is loaded and the whole assembly is searched.
            if ( moduleName != null && moduleName.Length > 0
                && String.Compare(moduleName, cmpModuleName, true) != 0)
            {
                try
                {
                    loadedModule = assy.GetModule(moduleName);
                }
                catch (Exception x)
                {
                    Exception inner = x.InnerException;
                    if (inner != null && inner.Message.Length > 0)
                        this.lastErrorMsg = inner.Message;
                    else if (x.Message.Length > 0)
                        this.lastErrorMsg = x.Message;
                    else
                        this.lastErrorMsg = "LoadModule Failed " + moduleName;
                    return (int)errorReturns.ASSEMBLY_NOT_FOUND;
                }
            }
            // Success clears the display name parked in lastErrorMsg so that no stale text
            // remains.
            this.lastErrorMsg = "";
            return 0;
        }//End LoadEntity  


        public int LoadNameSpaceClass(
            string NameSpace_Class,
            int NoLoad,
            int CtlInfoHandle,
            [In(),MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref object[] parameters)
        {
            Type eClassType;
            int iRet = 0;

            //Google Microsoft MSDN naming rules!!!!!!
            NameSpace_Class = NameSpace_Class.Replace('-', '_');
            // The lookup ignores case and returns null instead of throwing, and it is limited to
            // the module chosen by LoadEntity when one was loaded.
            if (this.loadedModule == null)
                eClassType = assy.GetType(NameSpace_Class, false, true);
            else
                eClassType = loadedModule.GetType(NameSpace_Class, false, true);

            try {
                // A non-zero NoLoad only checks that the type exists; loadedObject then keeps
                // whatever object an earlier call created.
                if (NoLoad == 0 && eClassType != null)
                {
                    BindingFlags flags = BindingFlags.IgnoreCase 
                                 | BindingFlags.Instance
                                 | BindingFlags.Public 
                                 | BindingFlags.NonPublic;
                    // A null first element selects the parameterless constructor. Otherwise the
                    // whole array is matched against constructors, and non-public ones are
                    // included by the flags.
                    if (parameters[0] != null)
                        loadedObject = Activator.CreateInstance(eClassType, flags, null, parameters, null);
                    else 
                        loadedObject = Activator.CreateInstance(eClassType, flags, null, null, null);
                    if (loadedObject == null)
                    {
                        this.lastErrorMsg = this.errClassNotFound + NameSpace_Class;
                        return (int)errorReturns.NAMESPACE_CLASS_NOT_FOUND;
                    }
                }
            }
            catch(Exception x)
            {
                Exception inner = x.InnerException;
                if (inner != null && inner.Message.Length > 0)
                    this.lastErrorMsg =  inner.Message;
                else if (x.Message.Length > 0)
                    this.lastErrorMsg =  x.Message;
                else
                    this.lastErrorMsg = "CreateInstance Failed " + NameSpace_Class;
                return (int) errorReturns.NAMESPACE_CLASS_FAILED;
            }
            // This check runs after the try block, so a missing type with NoLoad set still fails
            // with NAMESPACE_CLASS_NOT_FOUND.
            if (eClassType == null)
            {
                lastErrorMsg = this.errClassNotFound + NameSpace_Class;
                return (int)errorReturns.NAMESPACE_CLASS_NOT_FOUND;
            }
            // ExecFunction later passes this name to AssemBio to find methods on the same class.
            this.ProgID_Class = NameSpace_Class;
            iRet = 0;
            // Event hooking runs only when the caller supplies a non-zero control-info handle, and
            // its result becomes this method's return value.
            if (CtlInfoHandle != 0 )
                iRet = LoadEventHandlers(loadedObject, NameSpace_Class, CtlInfoHandle);
            return iRet;  
        }


        public int ExecFunction(
            string ObjectIdentifier,
            string UserID,
            [Out(), In(), MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref object[] Items)
        {
            object[] Marshal_Item = new Object[1];
            AssemBio assemBio = null;
            FieldInfo fInfo;
            string fieldName = "";
            object[] meth_ret = new Object[1];

            // Hyphens become underscores here too, matching how LoadNameSpaceClass converted the
            // class name.
            ObjectIdentifier = ObjectIdentifier.Replace('-', '_');
            // A prefix of garrerenfld_get_ or garrerenfld_set_ marks field access, and both
            // prefixes are 16 characters long. Any other identifier is a method name.
            if (ObjectIdentifier.IndexOf("garrerenfld_get_") != 0 && ObjectIdentifier.IndexOf("garrerenfld_set_") != 0)
            {
                // AssemBio looks up the method on the class named by ProgID_Class within the
                // assembly or loaded module, using Items to match it; its error text is reported
                // when nothing matches.
                assemBio = new AssemBio(this.assy, this.loadedModule);
                assemBio.FindMethod(this.ProgID_Class, ObjectIdentifier, ref Items);

                if (assemBio.MethodFound)
                {
                    try
                    {
                        // A null first element invokes with no arguments. Otherwise reflection
                        // copies any ref or out results back into Items, and those values are
                        // marshalled below.
                        if (Items[0] != null)
                            meth_ret[0] = assemBio.MatchedMethod.Invoke(this.loadedObject, Items);
                        else
                            meth_ret[0] = assemBio.MatchedMethod.Invoke(this.loadedObject, null);
                    }
                    catch (Exception x)
                    {
                        Exception inner = x.InnerException;
                        if (inner != null && inner.Message.Length > 0)
                            this.lastErrorMsg = inner.Message;
                        else if (x.Message.Length > 0)
                            this.lastErrorMsg = x.Message;
                        else
                            this.lastErrorMsg = "Method Failed: " + ObjectIdentifier;
                        return (int)errorReturns.METHOD_FAILED;
                    }
                }
                else
                {
                    this.lastErrorMsg = assemBio.ErrorDescription;
                    return (int)errorReturns.METHOD_NOT_FOUND;
                }
            }
            else
            {
                try
                {
                    // The field name follows the 16-character prefix. When the character after
                    // the prefix is '@', one more character is skipped before the field name.
                    if (ObjectIdentifier[16] == '@')
                        fieldName = ObjectIdentifier.Substring(17);
                    else
                        fieldName = ObjectIdentifier.Substring(16);
                    // Only public instance fields are searched, ignoring case. A name with no
                    // matching field falls through with meth_ret[0] still null.
                    fInfo = loadedObject.GetType().GetField(fieldName, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public);
                    if (fInfo != null)
                    {
                        // The set prefix with a non-null Items[0] sets the field. Otherwise the
                        // field is read into meth_ret. A field that is not found does nothing and
                        // still returns 0.
                        if (Items[0] != null && ObjectIdentifier.IndexOf("garrerenfld_set_") == 0)
                        {
                            fInfo.SetValue(loadedObject, Items[0]);
                        }
                        else
                        {
                            meth_ret[0] = fInfo.GetValue(loadedObject);
                        }
                    }
                }
                catch (Exception x)
                {
                    Exception inner = x.InnerException;
                    if (inner != null && inner.Message.Length > 0)
                        this.lastErrorMsg = inner.Message;
                    else if (x.Message.Length > 0)
                        this.lastErrorMsg = x.Message;
                    else
                        this.lastErrorMsg = "Field Failed: " + fieldName;
                    return (int)errorReturns.METHOD_FAILED;
                }
            }
            // The parameter store is created once; if creation fails, nothing is marshalled and
            // InstantiateMarshal's error text is kept.
            if (MrMarshalObj == null)
            {
                if (!this.InstantiateMarshal())
                {
                    return (int)errorReturns.METHOD_FAILED;
                }
            }
            // Init receives the caller's UserID on every call before any parameters are added.
            this.InitMarshal(ref UserID);

            // Each element of Items is added in order and the result goes last. For example, Items
            // {5, "abc"} with a true result gives AddParm(5), AddParm("abc"), AddParm(true); a
            // field access adds null last unless a field value was read.
            for (int x = 0; x < Items.Length; x++)
            {
            Marshal_Item[0] = Items[x];
                if (AddMarshalParams(this.MrMarshal, this.MrMarshalObj, Marshal_Item) != 0)
                    return (int)errorReturns.METHOD_FAILED;
            }
            if (AddMarshalParams(this.MrMarshal, this.MrMarshalObj, meth_ret) != 0)
                return (int)errorReturns.METHOD_FAILED;
            // MakeShare is called only after every AddParm has succeeded, since any failure
            // returns early.
            MarshalMakeShare(this.MrMarshal, this.MrMarshalObj);
            return 0;
        }
        
        
        /// <summary>
        /// JaltaBex.exe create internal container to contain assemblies containing
        /// GUI interface with local events UniData writes.
        /// </summary>
        public int GetContainer(int ParentWindow, int inTop, int inLeft, int inRight, int inBottom, ref int containerHandle)
        {
            // The requested rectangle is widened to fit the control. With left 10, right 100 and a
            // control 200 wide, right becomes 210; height is handled the same way with top and
            // bottom.
            Control oControl = (Control)this.loadedObject;
            if (this.loadedObject != null)
            {
                if (inRight - inLeft < oControl.Width)
                    inRight = oControl.Width + inLeft;
                if (inBottom - inTop < oControl.Height)
                    inBottom = oControl.Height + inTop;
            }
            // Any container from an earlier call is replaced, and the new window's handle is
            // returned as an int.
            this.containerObj = new CContainment((IntPtr)ParentWindow, inTop, inLeft, inRight, inBottom);
            containerHandle = (int)this.containerObj.Handle;
            return 0;
        }//End GetContainer


        public int LoadContainer(int containerHandle, int inTop, int inLeft, int inRight, int inBottom, ref int controlHandle)
        {
            Control oControl = (Control)loadedObject;
            if (this.loadedObject != null)
            {
                if (inRight - inLeft < oControl.Width)
                    inRight = oControl.Width + inLeft;
                if (inBottom - inTop < oControl.Height)
                    inBottom = oControl.Height + inTop;
            }
            // This relies on containerObj from GetContainer; the returned handle is that of the
            // control as placed in the container, and focus then goes to its lowest tab stop.
            controlHandle = (int)this.containerObj.AddToContainer(ref this.loadedObject, inTop,inLeft,inRight,inBottom);
            this.FocusFirstCTL();
            return 0;
        }//End LoadContainer
 

        /// <summary>
        /// Instantiate Marshal.ParmStore.1
        /// </summary>
        private bool InstantiateMarshal()
        {
            try
            {
                // The 64-bit ProgID is chosen only when SetRuntime64Bit(true) ran earlier. Passing
                // true makes an unregistered ProgID throw, so the failure is reported below.
                if(bIs64bit)
                    MrMarshal = Type.GetTypeFromProgID("Marshal.ParmStore64.1", true);
                else
                    MrMarshal = Type.GetTypeFromProgID("Marshal.ParmStore.1", true);
                MrMarshalObj = Activator.CreateInstance(MrMarshal);
            }
            catch(Exception x)
            {
                Exception inner = x.InnerException;
                if (inner != null && inner.Message.Length > 0)
                    this.lastErrorMsg = inner.Message;
                else if (x.Message.Length > 0)
                    this.lastErrorMsg = x.Message;
                else
                    this.lastErrorMsg = "Failed To Instantiate Marshal.ParmStore.1";
                return false;
            }
            return true;
        }


        /// <summary>
        /// Wrapper for Marshal Init
        /// </summary>
        private bool InitMarshal(ref string UserID)
        {
            object[] Marshal_Item = new Object[1];
            Marshal_Item[0] = UserID.ToString();
            MrMarshal.InvokeMember("Init",
             BindingFlags.InvokeMethod,
             null, MrMarshalObj, Marshal_Item);
            return true;
        }


        /// <summary>
        /// AddMarshalParams - Marshal into ParmBuf returns  from Module
        /// </summary>
        private int AddMarshalParams(Type MrMarshal, Object MrMarshalObj, Object[] args)
        {
            Object[] uArgs = new Object[1];
            // A null argument keeps TypeCode.Empty, so it is passed on as null rather than
            // failing.
            TypeCode tc = TypeCode.Empty;
            uArgs[0] = args[0];
            if (args[0] != null)
                tc = Type.GetTypeCode(args[0].GetType());

            switch(tc)
            {
                case TypeCode.Empty:
                case TypeCode.DBNull:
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
                // Anything without a simple TypeCode, such as an int[] or a class instance with
                // TypeCode.Object, is replaced by null, so the store still gets one AddParm call
                // per value.
                default:
                    uArgs[0] = null;
                    break;
            }
            try
            {

                MrMarshal.InvokeMember("AddParm",
                    BindingFlags.InvokeMethod,
                    null, MrMarshalObj, uArgs);
            }
            catch (Exception x)
            {
                Exception inner = x.InnerException;
                if (inner != null && inner.Message.Length > 0)
                    this.lastErrorMsg = inner.Message;
                else if (x.Message.Length > 0)
                    this.lastErrorMsg = x.Message;
                else
                    this.lastErrorMsg = "AddMarshalParams Failed";
                return (int)errorReturns.METHOD_FAILED;
            }
            return 0;
        }


        /// <summary>
        /// Wrapper for Marshal MakeShare
        /// </summary>
        private int MarshalMakeShare(Type MrMarshal, Object MrMarshalObj)
        {
            // Late-bound call with no arguments; any exception it throws is not caught here and
            // reaches ExecFunction's caller.
            MrMarshal.InvokeMember("MakeShare",
                BindingFlags.InvokeMethod,
                null, MrMarshalObj, null);
            return 0;
        }


        /// <summary>
        /// LoadEventHandler - Load GarreRenCallBack from the class's event dll into the same space as Loaded Object.
        /// </summary>
        private int LoadEventHandlers(Object loadedObject, string NameSpace_Class, int CtlInfoHandle)
        {
            Object[] args = new Object[2];
            int ix;
            MethodInfo method;
            string filePath;
            ObjectHandle handle = null;

            // The configured paths are searched in order. The first one with a loadable
            // <class>.dll that has GarreRenCallBack wins, and a null entry ends the list.
            for (ix = 0; ix < this.eventPaths.Length; ix++)
            {
                // A null entry ends the search; an empty string entry is skipped.
                if (this.eventPaths[ix] == null)
                    break;
                if (this.eventPaths[ix].Length != 0)
                {
                    // For class Ns.Cls and folder entry F, the file tried is F\Ns.Cls.dll.
                    filePath = this.eventPaths[ix] + "\\" + NameSpace_Class + ".dll";
                    handle = null;
                    try
                    {
                        // A missing file or missing GarreRenCallBack type is swallowed so the next
                        // folder can be tried.
                        handle = Activator.CreateInstanceFrom(filePath, "GarreRenCallBack");
                    }
                    catch
                    {
                    }
                    if (handle != null)
                    {
                        // The unwrapped object and its type are kept in fields so JaltaBexDispose
                        // can later call UnHookHandlers on the same instance.
                        loadedEventObj = handle.Unwrap();
                        eventType = loadedEventObj.GetType();
                        method = eventType.GetMethod("SetupHandlers");
                        args[0] = loadedObject;
                        args[1] = CtlInfoHandle;
                        try
                        {
                            method.Invoke(loadedEventObj, args);
                        }
                        catch (Exception x)
                        {
                            Exception inner = x.InnerException;
                            if (inner != null && inner.Message.Length > 0)
                                this.lastErrorMsg = inner.Message;
                            else if (x.Message.Length > 0)
                                this.lastErrorMsg = x.Message;
                            else
                                this.lastErrorMsg = "LoadEventHandlers Function Failed";
                            return (int)errorReturns.METHOD_FAILED;
                        }
                        // Only one callback object is ever hooked. Its SetupHandlers is paired
                        // with UnHookHandlers in JaltaBexDispose.
                        break;
                    }
           
                }
            }
            // Returns 0 also when no folder held a usable event DLL; in that case no handlers are
            // hooked.
            return 0;
        }//End LoadEventHandlers

        #region Marshal Parameters
        /// <summary>
        /// The path is copied to an unmanaged ANSI buffer for SetCurrentDirectory, and the buffer
        /// is freed right after the call.
        /// </summary>
        private unsafe void SetModulePath(string pPath)
        {
            IntPtr iPtr = Marshal.StringToHGlobalAnsi(pPath);
            SetCurrentDirectory((char *)(void *)iPtr);
            Marshal.FreeHGlobal(iPtr);
        }
#endregion

        /// <summary>
        /// Microsoft lacks sophistication with tabbing order control.  Two things impact - containers 
        /// and is the target control within a container?  Instead of trying to control tabbing 
        /// control-by-control, let the app do it fast inside of .net.  The app will send a recursive
        /// tree-walking call to the GUI right after the GUI is put into a window.  
        /// </summary>
        public int FocusFirstCTL()
        {
            IEnumerator ctlEnum;
            // Starts the lowest-index search above any real TabIndex, so the first tab stop found
            // always replaces it.
            int MAXTABIDX = 0x0FFFFFFF;
            int _lastTabidx = -1;
            int _firstTabidx = MAXTABIDX;
            bool _found;
            Control _focusCtl = null;
            Control _firstTabCtl = null;
            Control _ctl = null;
            if (this.containerObj == null || this.containerObj.Handle == IntPtr.Zero)
                return 0;
            // Only the first control in the container and its descendants are walked; if that
            // control has no children, nothing is focused.
            ctlEnum = this.containerObj.Controls.GetEnumerator();
            if (ctlEnum == null)
                return 0;
            //Get first element of enumeration
            _found = ctlEnum.MoveNext();
            _ctl = (Control)ctlEnum.Current;
            if (!_ctl.HasChildren)
                return 0;

            ctlEnum = _ctl.Controls.GetEnumerator();
            // TabZtree exhausts the child enumerator on its first call, so the next MoveNext
            // returns false and this loop runs the walk once.
            while (_found)
            {
                _found = ctlEnum.MoveNext();
                if (_found)
                    TabZtree(ctlEnum, ref _lastTabidx, ref _firstTabidx,
                        ref _firstTabCtl, ref _focusCtl, (int)Keys.Tab, 0);
            }
            // Forward Tab starting from -1 makes firstTabCtl the tab stop with the lowest TabIndex
            // found anywhere in the tree, and that control gets focus.
            if (_firstTabCtl != null)
                _firstTabCtl.Focus();
            return 0;
        }//End FocusFirstCTL


        /// <summary>
        /// Due to Forms control, tab on last control did not rollover.
        /// Not sure where or what is causing this intermittently so need
        /// META programizing instead of going GUI-by-GUI and control by control.
        /// </summary>
        public int SetCtlTab(int hWnd, int keyCode, int shifted)
        {
            IEnumerator ctlEnum;
            int MAXTABIDX = 0x0FFFFFFF;
            int _lastTabidx = -1;
            int _firstTabidx = MAXTABIDX;
            bool _found;
            Control _focusCtl = null;
            Control _firstTabCtl = null;
            Control _ctl = null;
            if (this.containerObj == null || this.containerObj.Handle == IntPtr.Zero)
                return 0;

            // A zero handle means there is no current control, so focus simply goes to the first
            // tab stop.
            if ( hWnd == 0 )
            {
                FocusFirstCTL();
                return 0;
            }

            _ctl = Control.FromHandle((IntPtr)hWnd);
            if (_ctl == null)
                return 0;
            // The current control's TabIndex is the point from which the next or previous tab stop
            // is chosen.
            _lastTabidx = _ctl.TabIndex;

            ctlEnum = this.containerObj.Controls.GetEnumerator();
            if (ctlEnum == null)
                return 0;
            //Get first element of enumeration
            _found = ctlEnum.MoveNext();
            _ctl = (Control)ctlEnum.Current;
            if ( !_ctl.HasChildren )
                return 0;

            ctlEnum = _ctl.Controls.GetEnumerator();
            while (_found)
            {
                _found = ctlEnum.MoveNext();
                if (_found)
                    TabZtree(ctlEnum, ref _lastTabidx, ref _firstTabidx,
                        ref _firstTabCtl, ref _focusCtl, keyCode, shifted);
            }
            // With tab stops at 0, 2 and 5 and Tab from 2, focus moves to 5. Tab from 5 finds
            // nothing higher and wraps to 0, returning 1 to signal the wrap.
            if (_focusCtl != null)
                _focusCtl.Focus();
            else if(_firstTabCtl != null)
            {
                _firstTabCtl.Focus();
                return 1;
            }
            return 0;
        }//End SetCtlTab
        

        /// <summary>
        /// Recursive function TabZtree - special Marshaling of IEnumerator records
        /// for Control containers in new GUI
        /// </summary>
        /// <param name="ctlEnum">IEnumerator containing control in Control Container</param>
        /// <param name="lastTabidx">Found highest tab index in gui</param>
        /// <param name="firstTabidx">Found lowest tab index in gui</param>
        public void TabZtree(IEnumerator ctlEnum, ref int lastTabidx, ref int firstTabidx,
            ref Control firstTabCtl, ref Control focusCtl, int keyCode, int shifted)
        {
            bool _found = true;
            Control _ctl = null;
            while (_found)
            {
                // Children are visited before their parent, and TabIndex values from every nesting
                // level are compared as one sequence.
                _ctl = (Control)ctlEnum.Current;

                if ( _ctl.HasChildren)
                {
                    // The children get an enumerator of their own, so ctlEnum keeps the parent's
                    // place.
                    IEnumerator childEnum = _ctl.Controls.GetEnumerator();
                    // The enumerator is advanced once here because each loop pass reads Current
                    // before calling MoveNext.
                    childEnum.MoveNext(); //This call will not fail
                    TabZtree(childEnum, ref lastTabidx, ref firstTabidx,
                        ref firstTabCtl, ref focusCtl, keyCode, shifted);
                }
                if (_ctl.TabStop)
                {
                    // For forward Tab, focusCtl ends as the tab stop with the smallest TabIndex
                    // above lastTabidx.
                    if ((int)Keys.Tab == keyCode && shifted == 0)
                    {
                        if (_ctl.TabIndex > lastTabidx)
                        {
                            if (focusCtl != null)
                            {
                                if (focusCtl.TabIndex > _ctl.TabIndex)
                                    focusCtl = _ctl;
                            }
                            else
                                focusCtl = _ctl;
                        }
                        // In both directions firstTabCtl tracks the lowest TabIndex seen, and it
                        // serves as the wrap target when focusCtl stays null.
                        if (_ctl.TabIndex < firstTabidx)
                        {
                            firstTabidx = _ctl.TabIndex;
                            firstTabCtl = _ctl;
                        }
                    }
                    else if ((int)Keys.Tab == keyCode && shifted == 1)
                    {
                        // For Shift+Tab, focusCtl ends as the tab stop with the largest TabIndex
                        // below lastTabidx; other key codes choose nothing.
                        if (_ctl.TabIndex < lastTabidx)
                        {
                            if (focusCtl != null)
                            {
                                if (focusCtl.TabIndex < _ctl.TabIndex)
                                    focusCtl = _ctl;
                            }
                            else
                                focusCtl = _ctl;
                        }
                        if (_ctl.TabIndex < firstTabidx)
                        {
                            firstTabidx = _ctl.TabIndex;
                            firstTabCtl = _ctl;
                        }
                    }
                }
                // The loop ends when the enumerator passed in has no more controls, which returns
                // the walk to the parent level.
                _found = ctlEnum.MoveNext();
            }
        }//End TabZtree
    }//End IJaltaBex

}//Namespace JaltaBex
