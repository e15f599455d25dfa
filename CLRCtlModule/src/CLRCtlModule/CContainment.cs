// Program: AppWinControl
// Purpose: Runs any App or Control inside a Form or Control or Window

using System;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Data;
using System.Windows.Forms;
using System.Security;
using System.ComponentModel;
//*****************************************
// Class Module
//*****************************************
namespace CLRCtlModule {
  public class CContainment : System.Windows.Forms.ContainerControl {
    CreateParams cp;
    private IntPtr hWnd;
    int left; int top; int right; int bottom;
    public System.ComponentModel.Container components;

    [DllImport("user32")]    private static extern int GetWindowRect(int hWnd,ref windowRect lpRect);

    // ---------------------------------
    public CContainment(IntPtr hWnd, int inTop, int inLeft, int inRight, int inBottom) {
      windowRect r;


      r.left = inLeft;    r.top = inTop;      r.right = inRight;     r.bottom = inBottom;
      // The test is on the sum, so any bounds adding to zero, such as -10, 0, 10, 0, also fall
      // back to the parent window's own rectangle. It comes in screen coordinates, and this is a
      // child of that window, so it takes its size at the window's own top left corner.
      if (r.left + r.top + r.right + r.bottom == 0) {
        GetWindowRect((int)hWnd, ref r);
        r.right -= r.left;     r.bottom -= r.top;     r.left = r.top = 0;
      }
      
      // These and hWnd must be set before CreateControl below, because CreateParams reads them
      // when the native window is made.
      this.left = r.left;      this.top = r.top;      this.right = r.right;      this.bottom = r.bottom;

      this.hWnd = hWnd;
      
      // decorate the control with the desired draw properties  
      this.SetStyle(ControlStyles.ContainerControl | ControlStyles.UserPaint | ControlStyles.Opaque
                            | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);
      this.TabStop = false;
      this.Visible = false;
      
      // trigger these callbacks to our control
      this.CreateControl();
    }
    // ---------------------------------
    public IntPtr AddToContainer(ref object Obj, int inTop, int inLeft, int inRight, int inBottom) {

      // Obj must be a Control or the cast throws.
      Control ctrl=(Control)Obj;

      // Place and size only apply when both right and bottom are positive; otherwise the control
      // keeps its own place and size.
      if (inRight > 0 && inBottom > 0) {
        ctrl.Top = inTop;   ctrl.Left = inLeft;
        ctrl.Height = inBottom - inTop;
        ctrl.Width = inRight - inLeft;
      }
      ctrl.Anchor =  AnchorStyles.Left;
      this.Controls.Add(ctrl);

      ctrl.Visible = true;
      ctrl.Enabled = true;
      ctrl.Select();
      return ctrl.Handle;
    }
    // ---------------------------------
    public void ShowContainerControls() {
      // Invalidate with true repaints child controls too, and Update paints at once.
      this.Invalidate(true); this.Update();

    }
    // ---------------------------------
    protected override CreateParams CreateParams {
      get { cp = base.CreateParams;
        // Parent makes this a child of the given window; left 10, right 110 gives width 100.
        cp.Parent = hWnd;        cp.Height = bottom - top;        cp.Width = right - left;
        cp.X = left;   cp.Y = top;        return cp;
      }
    }
    // ---------------------------------
    public void Scrapit() { // My exit routine
      this.Dispose(true);
    }

    // ---------------------------------
    protected override void Dispose(bool disposing) {
      if (disposing)
        if (components != null)         components.Dispose();
      base.Dispose(disposing);
    }
  }

}
