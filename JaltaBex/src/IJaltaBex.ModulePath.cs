using System;
using System.Runtime.InteropServices;

namespace JaltaBex
{
    public partial class IJaltaBex
    {
        /// <summary>
        /// Sets moduleFilePath to the folder of the runtime module: "acme", else "wrun32.exe",
        /// else "wrun32.dll". With none of them loaded the handle is 0, and the folder of the
        /// process's executable is taken.
        /// </summary>
        private unsafe void GetModulePath()
        {
            string[] moduleNames = { "acme", "wrun32.exe", "wrun32.dll" };
            uint moduleHandle = 0;
            foreach (string moduleName in moduleNames)
            {
                IntPtr modname = Marshal.StringToHGlobalAnsi(moduleName);
                moduleHandle = GetModuleHandle(modname);
                Marshal.FreeHGlobal(modname);
                if (moduleHandle != 0)
                    break;
            }
            // The Ansi entry point writes one byte per character.
            byte* modFullName = stackalloc byte[1024];
            modFullName[0] = 0;
            GetModuleFileName(moduleHandle, (char*)modFullName, 1024);
            string procName = Marshal.PtrToStringAnsi((IntPtr)modFullName);
            int p = procName.LastIndexOf('\\');
            if (p != -1)
                moduleFilePath = procName.Substring(0, p);
            else
                moduleFilePath = procName;
        }
    }
}
