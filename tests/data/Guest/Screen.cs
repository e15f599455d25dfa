// Test data: a control to embed, with nested tab stops, overloads, an enum, a field and methods that
// write what they see into by-ref items (the parameter store, which would carry results back, can't
// be reached under Mono).
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Guest
{
    public enum Shade { Light = 1, Dark = 2 }

    public class Screen : UserControl
    {
        public string Title;
        /// <summary>What the event handler and Touch did, in order.</summary>
        public static string Log = "";

        public Screen() : this("untitled") { }

        public Screen(string title)
        {
            Title = title;
            Size = new Size(300, 200);
            // A Panel holding [TextBox 0, GroupBox{TextBox 2}, GroupBox{TextBox 4}, TextBox 5].
            Panel panel = new Panel { Dock = DockStyle.Fill };
            panel.Controls.Add(new TextBox { Name = "text0", TabIndex = 0, Location = new Point(5, 5) });
            panel.Controls.Add(Group(1, 2, 30));
            panel.Controls.Add(Group(3, 4, 90));
            panel.Controls.Add(new TextBox { Name = "text5", TabIndex = 5, Location = new Point(5, 150) });
            Controls.Add(panel);
        }

        static GroupBox Group(int index, int textIndex, int top)
        {
            GroupBox group = new GroupBox { Name = "group" + index, TabIndex = index, Location = new Point(5, top), Size = new Size(200, 55) };
            group.Controls.Add(new TextBox { Name = "text" + textIndex, TabIndex = textIndex, Location = new Point(5, 20) });
            return group;
        }

        public void Join(int a, int b, ref string result) { result = "int " + (a + b); }

        public void Join(string a, string b, ref string result) { result = "string " + a + b; }

        public void Tint(Shade shade, ref string result) { result = shade.ToString(); }

        public void Double(ref int value) { value *= 2; }

        public void ReadTitle(ref string title) { title = Title; }

        public void Describe(UserControl other, ref string text) { text = ((Screen)other).Title; }

        public void Touch() { Log += "touch;"; }

        public void Fail() { throw new InvalidOperationException("the guest failed"); }

        public static void ReadLog(ref string log) { log = Log; }

        /// <summary>The size of the window of that handle, or "none".</summary>
        public void SizeOf(int handle, ref string size)
        {
            Control control = Control.FromHandle((IntPtr)handle);
            size = control == null || control.IsDisposed ? "none" : control.Width + "x" + control.Height;
        }

        /// <summary>The place of the window of that handle in its parent.</summary>
        public void PlaceOf(int handle, ref string place)
        {
            Control control = Control.FromHandle((IntPtr)handle);
            place = control.Left + "," + control.Top;
        }

        /// <summary>The name of the control inside this one that has the focus.</summary>
        public void FocusedName(ref string name)
        {
            name = FocusedIn(this);
        }

        static string FocusedIn(Control control)
        {
            foreach (Control child in control.Controls)
            {
                string name = child.Focused ? child.Name : FocusedIn(child);
                if (name != null)
                    return name;
            }
            return null;
        }
    }

    public class Broken
    {
        public Broken() { throw new InvalidOperationException("no broken objects"); }
    }
}
