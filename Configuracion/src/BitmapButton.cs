/*
 * A flat button whose picture follows the mouse. The four mouse overrides and the ImgNormal and
 * Selected setters each change one flag and then call ShowImage, which picks the image from all
 * flags together before the base handler runs.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace OwnerControls
{
	/// <summary>
	/// A flat button that shows ImgNormal, ImgHover under the mouse and ImgClick while pressed, or
	/// while Selected when HoldClick is set.
	/// </summary>
	public class BitmapButton : Button
	{
		private Image imgNormal;
		private bool selected, hover, pressed;

		public BitmapButton()
		{
			FlatStyle = FlatStyle.Flat;
		}

		public bool HoldClick { get; set; }
		public Image ImgClick { get; set; }
		public Image ImgHover { get; set; }
		public Image ImgNormal { get { return imgNormal; } set { imgNormal = value; ShowImage(); } }
		public bool Selected { get { return selected; } set { selected = value; ShowImage(); } }

		private void ShowImage()
		{
			// Pressed, or selected while HoldClick is set, shows ImgClick; otherwise hover shows
			// ImgHover. A missing image falls through to the next choice, so with only ImgNormal
			// set the picture never changes.
			Image = (pressed || (HoldClick && selected)) && ImgClick != null ? ImgClick : hover && ImgHover != null ? ImgHover : imgNormal;
		}

		protected override void OnMouseEnter(EventArgs e) { hover = true; ShowImage(); base.OnMouseEnter(e); }
		protected override void OnMouseLeave(EventArgs e) { hover = false; ShowImage(); base.OnMouseLeave(e); }
		protected override void OnMouseDown(MouseEventArgs e) { pressed = true; ShowImage(); base.OnMouseDown(e); }
		protected override void OnMouseUp(MouseEventArgs e) { pressed = false; ShowImage(); base.OnMouseUp(e); }
	}
}
