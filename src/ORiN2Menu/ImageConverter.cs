/*
 * Converts a System.Drawing image to an OLE IPictureDisp by deriving from AxHost to reach its
 * protected static converter.
 */
using System.Windows.Forms;
using System.Drawing;
using stdole;

namespace ORiN2Menu
{
	internal class ImageConverter : AxHost
	{
		internal ImageConverter() : base("52D64AAC-29C1-CAC8-BB3A-115F0D3D77CB")
		{
		}

		/// <summary>
		/// Needs no instance; the returned picture comes straight from AxHost's conversion, cast to
		/// the stdole interface.
		/// </summary>
		public static stdole.IPictureDisp GetIPictureDispFromImage(System.Drawing.Image image)
		{
			return (stdole.IPictureDisp)AxHost.GetIPictureDispFromPicture(image);
		}
	}
}
