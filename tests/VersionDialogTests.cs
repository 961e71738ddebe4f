/*
 * Shows a SafetyVersionDialog and checks that it sizes itself to its text plus 46 pixels each way
 * and is disposed after its label is clicked.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using PELTELOR.ElreVia.SafetyVersion.VersionDialog;
using Xunit;

namespace PELTELOR.ElreVia.SafetyVersion.Tests
{
	public class VersionDialogTests
	{
		[Fact]
		public void DialogFitsTheTextAndClosesOnClick()
		{
			SafetyVersionDialog dialog = new SafetyVersionDialog();
			dialog.VersionText = "Safety V2.1.0 (Platform 4)";
			dialog.Show();
			// Pumping messages before and after Refresh lets the dialog show and repaint before
			// its size is read.
			Application.DoEvents();
			dialog.Refresh();
			Application.DoEvents();

			Control label = dialog.Controls[0].Controls[0];
			SizeF size;
			using (Graphics graphics = label.CreateGraphics())
			{
				graphics.PageUnit = GraphicsUnit.Pixel;
				size = graphics.MeasureString(label.Text, label.Font);
			}
			Assert.Equal("Safety V2.1.0 (Platform 4)", label.Text);
			// Fractions are truncated, so a measured width of 180.7 gives 226.
			Assert.Equal(new Size((int)size.Width + 46, (int)size.Height + 46), dialog.Size);

			// OnClick is protected, so reflection raises the label's Click event as a user click
			// would.
			typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(label, new object[] { EventArgs.Empty });
			Application.DoEvents();
			Assert.True(dialog.IsDisposed);
		}
	}
}
