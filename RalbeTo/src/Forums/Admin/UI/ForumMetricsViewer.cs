/*
 * Renders a read-only statistics table from one ForumMetrics snapshot taken on every render.
 * Counts come with per-day rates, sizes go through the context's size formatter, and the start
 * date goes through its date formatter.
 */
using System;
using System.Web.UI;
using RalbeTo.UI;
using RalbeTo.Forums.Components;

namespace RalbeTo.Forums.Admin.UI
{
	/// <summary>
	/// Shows the board statistics of <see cref="ForumMetrics"/>: posts, topics and active users
	/// (in all and per day), database, avatar and attachment sizes, and the start date.
	/// </summary>
	internal class ForumMetricsViewer : ControlBase
	{
		public ForumMetricsViewer()
		{
		}

		protected override void Render(HtmlTextWriter writer)
		{
			ForumMetrics metrics = ForumMetrics.GetMetrics();
			RalbeTo.Context context = RalbeTo.Context.Current;

			writer.Write("<table cellpadding=\"0\" cellspacing=\"0\" class=\"{0}\">", CreateEditFormBase.TableClass);
			writer.Write("<tr class=\"{0}\"><td colspan=\"2\">Forum Statistics</td></tr>", CreateEditFormBase.HeaderRowClass);
			// The 0.## format prints up to two decimals and drops trailing zeros. For example,
			// 3.456 gives "3.46" and 2.0 gives "2".
			RenderRow(writer, "Posts", String.Format("{0} ({1:0.##} per day)", metrics.PostCount, metrics.PostsPerDay));
			RenderRow(writer, "Topics", String.Format("{0} ({1:0.##} per day)", metrics.TopicCount, metrics.TopicsPerDay));
			RenderRow(writer, "Active Users", String.Format("{0} ({1:0.##} per day)", metrics.ActiveUserCount, metrics.ActiveUsersPerDay));
			RenderRow(writer, "Database Size", context.FormatSize(metrics.DBSize));
			RenderRow(writer, "Avatar Size", context.FormatSize(metrics.AvatarSize));
			RenderRow(writer, "Attachment Size", context.FormatSize(metrics.AttachmentSize));
			RenderRow(writer, "Forums Started", context.FormatDate(metrics.DateStarted));
			writer.Write("</table>");
		}

		private void RenderRow(HtmlTextWriter writer, string label, string value)
		{
			// Label and value are written unencoded. The callers pass only fixed labels and
			// formatted numbers, sizes and dates.
			writer.Write("<tr><td class=\"{0}\">{1}</td><td class=\"{2}\">{3}</td></tr>", CreateEditFormBase.LabelCellClass, label, CreateEditFormBase.ControlCellClass, value);
		}
	}
}
