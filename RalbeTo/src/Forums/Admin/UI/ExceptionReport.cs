/*
 * Renders one exception report as a two-column label and value table, loading the report again on
 * every render. The report ID lives in view state, so a page sets it once and it survives
 * postbacks. Until it is set, the control renders nothing. Each value passes through RenderRow,
 * which encodes it inside a pre block.
 */
using System;
using System.Web;
using System.Web.UI;
using RalbeTo.UI;
using RalbeTo.Components;

namespace RalbeTo.Forums.Admin.UI
{
	/// <summary>
	/// Shows every field of one exception report.
	/// </summary>
	internal class ExceptionReport : ControlBase
	{
		public ExceptionReport()
		{
		}

		/// <summary>
		/// The report shown; kept across postbacks.
		/// </summary>
		public int ExceptionID
		{
			// An unset entry reads as Settings.Current.NullIntID, which Render treats as no
			// report.
			get { return ViewState["ExceptionID"] == null ? Settings.Current.NullIntID : (int)ViewState["ExceptionID"]; }
			set { ViewState["ExceptionID"] = value; }
		}

		protected override void Render(HtmlTextWriter writer)
		{
			if (ExceptionID == Settings.Current.NullIntID)
				return;

			ExceptionTracker report = ExceptionTracker.Load(ExceptionID);

			writer.Write("<table cellpadding=\"0\" cellspacing=\"0\" class=\"{0}\">", CreateEditFormBase.TableClass);
			writer.Write("<tr class=\"{0}\"><td colspan=\"2\">Exception Report</td></tr>", CreateEditFormBase.HeaderRowClass);
			RenderRow(writer, "Occurred", String.Format("{0} {1}", RalbeTo.Context.Current.FormatDate(report.Occurred), RalbeTo.Context.Current.FormatTime(report.Occurred)));
			RenderRow(writer, "Exception", report.ExceptionType);
			RenderRow(writer, "Message", report.ExceptionMessage);
			RenderRow(writer, "Source", report.Source);
			RenderRow(writer, "Site", report.Site);
			RenderRow(writer, "Stack Trace", report.StackTrace);
			RenderRow(writer, "Current Stack Trace", report.CurrentStackTrace);
			RenderRow(writer, "IP", report.IP);
			RenderRow(writer, "User Agent", report.UserAgent);
			RenderRow(writer, "Referrer", report.HttpReferrer);
			RenderRow(writer, "Verb", report.HttpVerb);
			RenderRow(writer, "URL", report.HttpUrl);
			RenderRow(writer, "Linked Assemblies", report.LinkedAssemblies);
			writer.Write("</table>");
		}

		private void RenderRow(HtmlTextWriter writer, string label, string value)
		{
			// The label is written unencoded, so callers pass only fixed text. The pre element
			// keeps the line breaks of stack traces and assembly lists.
			writer.Write("<tr><td class=\"{0}\">{1}</td><td class=\"{2}\"><pre>", CreateEditFormBase.LabelCellClass, label, CreateEditFormBase.ControlCellClass);
			// A null field renders as an empty cell, and HtmlEncode writes straight to the writer.
			HttpUtility.HtmlEncode(value == null ? string.Empty : value, writer);
			writer.Write("</pre></td></tr>");
		}
	}
}
