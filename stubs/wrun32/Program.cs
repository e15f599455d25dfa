// Stand-in for the COBOL runtime, wrun32 (not on these machines). It does the runtime's part for the
// two bridge parts and no more: it shows a window that stands for the COBOL program's screen, and
// makes the calls read from standard input, one a line, on that window's thread.
//   wrun32 clr: loads CLRCtlModule.dll, calls its StartUp and Shutdown by name as the terminal
//               manager does, and every other function through what StartUp registered with
//               atermmgr (stubs/atermmgr.c).
//   wrun32 com: creates one JaltaBex.IJaltaBex, as the COBOL program's COM create does, and calls
//               its methods.
// A line is a function's name and its in-arguments in order; the item array is the rest of the
// line. After each call it prints the call, its return value, the out values, the items and
// GetLastErrorMessage(), separated by tabs.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Wrun32
{
    static class Program
    {
        const int ByReference = 16384, Handle = 69, Int32Item = 3, StringItem = 8;

        [DllImport("atermmgr.dll")]
        static extern IntPtr FindNativeDlgt(string name);

        static Form window;
        static Type module;
        static object comObject;
        static int container;
        static readonly List<int> containers = new List<int>();

        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length != 1 || (args[0] != "clr" && args[0] != "com"))
            {
                Console.Error.WriteLine("usage: wrun32 clr|com < calls");
                return 2;
            }
            if (args[0] == "clr")
            {
                string folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
                module = Assembly.LoadFrom(Path.Combine(folder, "CLRCtlModule.dll"))
                    .GetType("CLRCtlModule.CLRControlModule", true);
            }
            else
                comObject = new JaltaBex.IJaltaBex();
            window = new Form { Text = "wrun32 " + args[0], ClientSize = new Size(640, 480) };
            window.Shown += delegate { new Thread(ReadCalls) { IsBackground = true }.Start(); };
            Application.Run(window);
            return 0;
        }

        static void ReadCalls()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                    window.Invoke((Action)(() => Console.WriteLine(Call(line))));
            }
            window.Invoke((Action)window.Close);
        }

        static string Call(string line)
        {
            List<string> words = Words(line);
            string name = words[0];
            MethodInfo method;
            Delegate function = null;
            if (comObject != null)
                method = comObject.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.Instance);
            else if (name == "StartUp" || name == "Shutdown")
                method = module.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            else
            {
                IntPtr pointer = FindNativeDlgt(name);
                Type delegateType = module.GetNestedType(name + "Delegate");
                if (pointer == IntPtr.Zero || delegateType == null)
                    return line + "\t=> not registered";
                function = Marshal.GetDelegateForFunctionPointer(pointer, delegateType);
                method = delegateType.GetMethod("Invoke");
            }
            if (method == null)
                return line + "\t=> no such function";

            ParameterInfo[] parameters = method.GetParameters();
            object[] arguments = new object[parameters.Length];
            List<int> passTypes = new List<int>();
            int next = 1;
            string shown = name;
            for (int i = 0; i < parameters.Length; i++)
            {
                Type type = parameters[i].ParameterType;
                if (type == typeof(object[]) || type == typeof(object[]).MakeByRefType())
                {
                    arguments[i] = Items(words, next, passTypes);
                    next = words.Count;
                }
                else if (type == typeof(int[]))
                    arguments[i] = passTypes.ToArray();
                else if (i > 0 && parameters[i - 1].ParameterType == typeof(int[]))
                    arguments[i] = passTypes.Count;
                else if (type.IsByRef)
                    arguments[i] = Activator.CreateInstance(type.GetElementType());
                else if (next < words.Count)
                {
                    arguments[i] = Scalar(words[next++], type);
                    shown += " " + Show(arguments[i]);
                }
                else
                    return line + "\t=> missing " + parameters[i].Name;
            }

            string result;
            try
            {
                object returned = function != null ? function.DynamicInvoke(arguments) : method.Invoke(comObject, arguments);
                result = method.ReturnType == typeof(void) ? "void" : Show(returned);
            }
            catch (TargetInvocationException e)
            {
                result = "threw " + e.InnerException.GetType().Name + ": " + Show(e.InnerException.Message);
            }

            string outs = "", items = "";
            for (int i = 0; i < parameters.Length; i++)
            {
                if (arguments[i] is object[])
                {
                    foreach (object item in (object[])arguments[i])
                        items += " " + Show(item);
                }
                else if (parameters[i].ParameterType.IsByRef)
                    outs += " " + Show(arguments[i]);
            }
            if (name == "GetContainer" && result == "0")
                ShowContainer(Convert.ToInt32(arguments[parameters.Length - 1]));
            // After a Shutdown that succeeded, the functions it registered are freed.
            string error = name == "Shutdown" && result == "0" ? null : LastError();
            return shown + "\t=> " + result + "\tout:" + outs + "\titems:" + items + "\terror: " + Show(error);
        }

        /// <summary>
        /// Shows the container as the runtime shows the window it was handed, so WinForms creates
        /// the embedded control's children.
        /// </summary>
        static void ShowContainer(int handle)
        {
            container = handle;
            containers.Add(handle);
            Control shown = Control.FromHandle((IntPtr)handle);
            if (shown == null)
                return;
            shown.Visible = true;
            shown.CreateControl();
        }

        static string LastError()
        {
            if (comObject != null)
                return ((JaltaBex.IJaltaBex)comObject).GetLastErrorMessage();
            IntPtr pointer = FindNativeDlgt("GetLastErrorMessage");
            if (pointer == IntPtr.Zero)
                return null;
            return (string)Marshal.GetDelegateForFunctionPointer(pointer,
                module.GetNestedType("GetLastErrorMessageDelegate")).DynamicInvoke();
        }

        /// <summary>Splits a line at spaces; "..." keeps its spaces and stays quoted.</summary>
        static List<string> Words(string line)
        {
            List<string> words = new List<string>();
            int i = 0;
            while (i < line.Length)
            {
                if (line[i] == ' ')
                {
                    i++;
                    continue;
                }
                int start = i;
                while (i < line.Length && line[i] != ' ')
                {
                    if (line[i++] == '"')
                    {
                        while (i < line.Length && line[i] != '"')
                            i++;
                        i++;
                    }
                }
                words.Add(line.Substring(start, Math.Min(i, line.Length) - start));
            }
            return words;
        }

        static bool Quoted(string word)
        {
            return word.Length >= 2 && word[0] == '"' && word[word.Length - 1] == '"';
        }

        static string Text(string word)
        {
            return Quoted(word) ? word.Substring(1, word.Length - 2) : word;
        }

        /// <summary>
        /// An in-argument: "window" is the host window's handle, "container" the last container's,
        /// "focus" the focused control's; any other word is converted to the parameter's type.
        /// </summary>
        static object Scalar(string word, Type type)
        {
            if (word == "window")
                return Convert.ChangeType((int)window.Handle, type);
            if (word == "container")
                return Convert.ChangeType(container, type);
            if (word == "focus")
                return Convert.ChangeType(FocusedHandle(), type);
            return Convert.ChangeType(Text(word), type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The items: whole numbers as Int32, null as a null item, other words as String. Their pass
        /// types: 3 for Int32, 8 for String, 69 for a handle (#number), 16384 more for by-reference (&amp;).
        /// </summary>
        static object[] Items(List<string> words, int first, List<int> passTypes)
        {
            List<object> items = new List<object>();
            for (int i = first; i < words.Count; i++)
            {
                string word = words[i];
                int passType = 0, number;
                if (word.StartsWith("&"))
                {
                    passType = ByReference;
                    word = word.Substring(1);
                }
                if (word.StartsWith("#") && int.TryParse(word.Substring(1), out number))
                {
                    items.Add(number);
                    passType += Handle;
                }
                else if (!Quoted(word) && int.TryParse(word, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out number))
                {
                    items.Add(number);
                    passType += Int32Item;
                }
                else if (word == "null")
                    items.Add(null);
                else
                {
                    items.Add(Text(word));
                    passType += StringItem;
                }
                passTypes.Add(passType);
            }
            return items.ToArray();
        }

        static int FocusedHandle()
        {
            Control focused = Focused(window);
            foreach (int handle in containers)
            {
                Control shown = Control.FromHandle((IntPtr)handle);
                if (focused == null && shown != null)
                    focused = Focused(shown);
            }
            return focused == null ? 0 : (int)focused.Handle;
        }

        static Control Focused(Control control)
        {
            if (control.Focused)
                return control;
            foreach (Control child in control.Controls)
            {
                Control focused = Focused(child);
                if (focused != null)
                    return focused;
            }
            return null;
        }

        /// <summary>A value as a line shows it: strings quoted, other objects by their type.</summary>
        static string Show(object value)
        {
            if (value == null)
                return "null";
            if (value is string)
                return "\"" + ((string)value).Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "\\n") + "\"";
            if (value is IConvertible)
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            return "{" + value.GetType().FullName + "}";
        }
    }
}
