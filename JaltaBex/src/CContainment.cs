using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Windows.Forms;

namespace JaltaBex {
	/// <summary>
	/// A hidden container created as a child of a foreign window handle, so .NET controls can be
	/// placed inside the legacy window.
	/// </summary>
	public class CContainment : ContainerControl {

		public System.ComponentModel.Container components = null;
		CreateParams cp;
		IntPtr hWnd;
		int left = 0, top = 0, right = 0, bottom = 0;

		[StructLayout(LayoutKind.Sequential)]
	    public struct windowRect{
		   public int left;	// coordinates of the upper-left
		   public int top;	// corner of the window
		   public int right;	// coordinates of the lower-right
		   public int bottom;	// corner of the window
	    }	

		[DllImport ("user32", CharSet = CharSet.Ansi)]
		unsafe static extern int GetWindowRect (Int32 hWnd, windowRect* lpRect);

		public unsafe CContainment (IntPtr hWnd, int inTop, int inLeft, int inRight, int inBottom) {
			windowRect rect;
			rect.left = inLeft;
			rect.top = inTop;
			rect.right = inRight;
			rect.bottom = inBottom;
			// All-zero bounds mean "use the host window's rectangle". It comes in screen
			// coordinates, and the container is a child of that window, so it takes its size at
			// the window's own top left corner.
			if (rect.left + rect.top + rect.right + rect.bottom == 0) {
				GetWindowRect ((Int32) hWnd, &rect);
				rect.right -= rect.left;
				rect.bottom -= rect.top;
				rect.left = rect.top = 0;
			}
			left = rect.left;
			top = rect.top;
			right = rect.right;
			bottom = rect.bottom;
			this.hWnd = hWnd;
			this.SetStyle (ControlStyles.ContainerControl | ControlStyles.UserPaint |
					ControlStyles.Opaque | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint |
					ControlStyles.DoubleBuffer, true);
			this.TabStop = false;
			this.Visible = false;
			// Creating the handle here reads CreateParams, so the bounds and hWnd must be set
			// before this call.
			CreateControl ();
		}

		public IntPtr AddToContainer (ref object Obj, int inTop, int inLeft, int inRight, int inBottom) {
			Control ctrl = (Control) Obj;
			// Place and size are applied only when right and bottom are positive, e.g. top 10 and
			// bottom 40 give height 30. Otherwise the control keeps its own place and size.
			if (inRight > 0 && inBottom > 0) {
				ctrl.Top = inTop;
				ctrl.Left = inLeft;
				ctrl.Height = inBottom - inTop;
				ctrl.Width = inRight - inLeft;
			}
			ctrl.Anchor = AnchorStyles.Left;
			this.Controls.Add (ctrl);
			ctrl.Visible = true;
			ctrl.Enabled = true;
			ctrl.Select ();
			// The native handle lets the legacy side address the embedded control.
			return ctrl.Handle;
		}

		public void ShowContainerControls () {
			this.Invalidate (true);
			this.Update ();
		}

		protected override CreateParams CreateParams {
			get {
				cp = base.CreateParams;
				// Setting Parent makes this a child window of the legacy window rather than a
				// top-level one.
				cp.Parent = hWnd;
				cp.Height = bottom - top ;
				cp.Width = right - left;
				cp.X = left;
				cp.Y = top;
				return cp;
			}
		}

		public void Scrapit () {
			Dispose (true);
		}

		protected override void Dispose (bool disposing) {
			if (disposing) {
				if (components != null) {
					components.Dispose ();
				}
			}
			base.Dispose (disposing);
		}

	}
}
