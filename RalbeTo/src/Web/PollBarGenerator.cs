/*
 * Draws a poll result bar as a JPEG from query values: the overall width and height, the width of
 * the filled part, and two HTML colours. The whole bar is first painted with a vertical gradient
 * of the unset colour. The left part, up to the inner width, is then painted the same way with the
 * set colour. Each gradient runs from the colour to a 10% lighter version made by ScaleLum.
 * ScaleLum converts to HSL with GetHSL, raises the lightness and converts back with GetRGB and
 * HSLValue.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Web;

namespace RalbeTo.Web {

	/// <summary>
	/// This class is used to create a 3D like image on the fly for use in the poll control.
	/// </summary>
	public class PollBarGenerator:IHttpHandler {

		#region Constants
		private const string WidthKey		= "width";
		private const string HeightKey		= "height";
		private const string InnerWidthKey	= "innerwidth";
		private const string UnsetColorKey	= "ud";
		private const string SetColorKey	= "sd";

		/// <summary>
		/// Upper bound, in pixels, for both width and height.
		/// </summary>
		private const int MaxSize			= 1000;

		private const double RedIntensity	= 0.3;
		private const double GreenIntensity	= 0.59;
		private const double BlueIntensity	= 0.11;
		#endregion

		#region Constructors

		/// <summary>
		/// Creates a new instance of the class.
		/// </summary>
		public PollBarGenerator() {
		}
		#endregion

		#region Implementation

		/// <summary>
		/// Processes a web request and creates an image.
		/// </summary>
		/// <param name="context"></param>
		public void ProcessRequest(HttpContext context) {
			// Every parameter is required; a missing one throws before any drawing starts.
			if(context.Request[PollBarGenerator.WidthKey] == null) {
				throw new ArgumentNullException(PollBarGenerator.WidthKey, "You must pass a width value.");
			}
			if(context.Request[PollBarGenerator.HeightKey] == null) {
				throw new ArgumentNullException(PollBarGenerator.HeightKey, "You must pass a height value.");
			}
			if(context.Request[PollBarGenerator.InnerWidthKey] == null) {
				throw new ArgumentNullException(PollBarGenerator.InnerWidthKey, "You must pass a inner width value.");
			}
			if(context.Request[PollBarGenerator.UnsetColorKey] == null) {
				throw new ArgumentNullException(PollBarGenerator.UnsetColorKey, "You must pass a unset color value.");
			}
			if(context.Request[PollBarGenerator.SetColorKey] == null) {
				throw new ArgumentNullException(PollBarGenerator.SetColorKey, "You must pass a set color value.");
			}

			// Create the colors
			Color unsetColor	= ColorTranslator.FromHtml(context.Request[PollBarGenerator.UnsetColorKey]);
			Color setColor		= ColorTranslator.FromHtml(context.Request[PollBarGenerator.SetColorKey]);

			// The size comes from the request, so it is kept to what a poll bar can use before any
			// memory is taken for it.
			int width	= Convert.ToInt32(context.Request[PollBarGenerator.WidthKey]);
			int height	= Convert.ToInt32(context.Request[PollBarGenerator.HeightKey]);
			// Both sizes must fall from 1 to MaxSize inclusive; for example, a width of 0 or 1001
			// throws.
			if(width < 1 || width > PollBarGenerator.MaxSize) {
				throw new ArgumentOutOfRangeException(PollBarGenerator.WidthKey, width, "The width must be from 1 to 1000.");
			}
			if(height < 1 || height > PollBarGenerator.MaxSize) {
				throw new ArgumentOutOfRangeException(PollBarGenerator.HeightKey, height, "The height must be from 1 to 1000.");
			}

			using(Image image = new Bitmap(width, height)) {
				// Draw it
				using(Graphics graphics = Graphics.FromImage(image)) {
					// The gradient runs top to bottom, from a point 10% above the image to one 10%
					// below it.
					using(LinearGradientBrush brush = new LinearGradientBrush(new PointF(image.Width / 2f, -image.Height * 0.1f), new PointF(image.Width / 2f , image.Height * 1.1f), unsetColor, this.ScaleLum(unsetColor, 1.1))) {
						// The sigma bell shape puts the lighter end colour at the middle of the
						// bar and the base colour at both ends, giving a rounded look.
						brush.SetSigmaBellShape(0.5f);
						graphics.FillRectangle(brush, 0, 0, image.Width, image.Height);
					}

					// Sections
					using(LinearGradientBrush brush2 = new LinearGradientBrush(new PointF(image.Width / 2f, -image.Height * 0.1f), new PointF(image.Width / 2f , image.Height * 1.1f), setColor, this.ScaleLum(setColor, 1.1))) {
						brush2.SetSigmaBellShape(0.5f);
						// The set part is drawn from the left edge to the inner width, over the
						// background.
						graphics.FillRectangle(brush2, 0, 0, Convert.ToInt32(context.Request[PollBarGenerator.InnerWidthKey]), image.Height);
					}

					// Write it
					context.Response.ContentType	= "image/jpeg";
					image.Save(context.Response.OutputStream, ImageFormat.Jpeg);
				}
			}
		}

		/// <summary>
		/// Tells whether or not this class can be reused.
		/// </summary>
		public bool IsReusable {
			get{
				return false;
			}
		}

		/// <summary>
		/// This gets the HSL of the specified rgb.
		/// </summary>
		/// <param name="rgb"></param>
		/// <returns></returns>
		private double[] GetHSL(double[] rgb) {
			// Input channels are in 0..1; the result holds hue, saturation and lightness at
			// indexes 0, 1 and 2.
			double[] hsl	= new double[3];
			double max		= Math.Max(Math.Max(rgb[0], rgb[1]), rgb[2]);
			double min		= Math.Min(Math.Min(rgb[0], rgb[1]), rgb[2]);
			hsl[2]	= (max + min) / 2.0;
			// Grey has no hue, so saturation is 0 and hue is set to -1. GetRGB never reads that
			// hue, because it takes its grey branch when saturation is 0.
			if(max == min) {
				hsl[1] = 0.0;
				hsl[0] = -1.0;
			} else {
				// For example, pure red (1, 0, 0) has lightness 0.5, saturation (1 - 0) / (1 + 0)
				// = 1, and hue (0 - 0) / 1 = 0.
				if(hsl[2] <= 0.5) {
					hsl[1] = (max - min) / (max + min);
				} else {
					hsl[1] = (max - min) / (2 - max - min);
				}
				double hueMod = max - min == 0.0 ? 1.0 : max - min;
				// The hue starts at 0, 2 or 4 sixths of the circle depending on which channel is
				// largest; it is then divided by 6 and wrapped into 0..1.
				if(rgb[0] == max) {
					hsl[0] = (rgb[1] - rgb[2]) / hueMod;
				} else if(rgb[1] == max) {
					hsl[0] = 2.0 + (rgb[2] - rgb[0]) / hueMod;
				} else if(rgb[2] == max) {
					hsl[0] = 4.0 + (rgb[0] - rgb[1]) / hueMod;
				}
				hsl[0] /= 6.0;
				if(hsl[0] < 0.0)
					hsl[0] += 1.0;
			}
			return hsl;
		}

		/// <summary>
		/// This gets the RGB of the specified array.
		/// </summary>
		/// <param name="hsl"></param>
		/// <returns></returns>
		private double[] GetRGB(double[] hsl) {
			double[] rgb = new double[3];
			if(hsl[1] == 0.0) {
				rgb[0] = hsl[2];
				rgb[1] = hsl[2];
				rgb[2] = hsl[2];
			} else {
				double p, q;
				// q and p are the upper and lower channel levels for this lightness and
				// saturation.
				if(hsl[2] <= 0.5) {
					q = hsl[2] * (1.0 + hsl[1]);
				} else {
					q = hsl[2] + hsl[1] - (hsl[2] * hsl[1]);
				}
				p = (2.0 * hsl[2]) - q;
				// Red, green and blue read the hue shifted by +2, 0 and -2 sixths. For pure red
				// (hue 0, saturation 1, lightness 0.5), q is 1 and p is 0, which gives 1, 0 and 0.
				rgb[0] = HSLValue(p, q, (hsl[0] * 6) + 2);
				rgb[1] = HSLValue(p, q, (hsl[0] * 6));
				rgb[2] = HSLValue(p, q, (hsl[0] * 6) - 2);
			}
			return rgb;
		}

		/// <summary>
		/// This gets the HSL value.
		/// </summary>
		/// <param name="n1"></param>
		/// <param name="n2"></param>
		/// <param name="hue"></param>
		/// <returns></returns>
		private double HSLValue(double n1, double n2, double hue) {
			// The hue is brought back into 0..6 by a single shift.
			if(hue > 6.0) {
				hue -= 6.0;
			} else if(hue < 0.0) {
				hue += 6.0;
			}
			// Below 1 the level rises linearly from n1 to n2. It stays at n2 up to 3, falls back
			// between 3 and 4, and is n1 from 4 on.
			if(hue < 1.0) {
				return n1 + ((n2 - n1) * hue);
			} else if(hue < 3.0) {
				return n2;
			} else if(hue < 4.0) {
				return n1 + ((n2 - n1) * (4 - hue));
			} else {
				return n1;
			}
		}

		/// <summary>
		/// This scales the luminosity of a color.
		/// </summary>
		/// <param name="color"></param>
		/// <param name="factor"></param>
		/// <returns></returns>
		private Color ScaleLum(Color color, double factor) {
			// Channels are scaled from 0..255 to 0..1 for the HSL conversion.
			double[] rgb		= new double[3] { color.R / 255d, color.G / 255d, color.B / 255d };
			double[] hsl		= this.GetHSL(rgb);
			hsl[2]				*= factor;
			// Lightness is capped at 1 so brightening can't leave the valid range.
			if(hsl[2] > 1.0) {
				hsl[2] = 1.0;
			}
			rgb		= this.GetRGB(hsl);
			// Converts back to 0..255 with truncation. For example, grey 128 has lightness about
			// 0.502; times 1.1 that is 0.552, and 0.552 × 255 truncates to 140.
			return Color.FromArgb((int)(rgb[0] * 255), (int)(rgb[1] * 255), (int)(rgb[2] * 255));
		}
		#endregion

	}
}
