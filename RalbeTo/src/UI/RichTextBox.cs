/*
 * Keeps its text in ViewState and renders it HTML-encoded inside a textarea named with UniqueID,
 * or writes nothing when RichTextMode is on. On postback, LoadPostData compares the posted value
 * with Text, stores a differing value and returns true, so ASP.NET then calls
 * RaisePostDataChangedEvent, which fires TextChanged. With AutoPostBack the textarea's onchange
 * runs the postback script.
 */
using System;
using System.Web;
using System.Collections.Specialized;
using System.ComponentModel;

using System.Web.UI;
using System.Web.UI.WebControls;

namespace RalbeTo.UI
{
	[
	ValidationProperty("Text"), 
	DefaultProperty("Text"), 
	DefaultEvent("TextChanged")
	]
	[ControlBuilder(typeof(TextBoxControlBuilder))]
	[ParseChildren(false)]
	[DataBindingHandler("System.Web.UI.Design.TextDataBindingHandler, System.Design, Version=1.0.5000.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
	internal sealed class RichTextBox : WebControl, IPostBackDataHandler
	{
		private static object TextChangedEvent = new object();

		[DescriptionAttribute("Event triggered when text changes"), CategoryAttribute("Action")]
		public event EventHandler TextChanged
		{
			add
			{
				Events.AddHandler(TextChangedEvent, value);
			}
			remove
			{
				Events.RemoveHandler(TextChangedEvent, value);
			}
		}

		private void OnTextChanged(EventArgs e)
		{
			EventHandler handler = (EventHandler)Events[TextChangedEvent];
			if(handler != null)
			{
				handler(this, e);
			}
		}

		protected override void AddAttributesToRender(HtmlTextWriter writer)
		{
			if(this.Page != null)
			{
				Page.VerifyRenderingInServerForm(this);
			}

			// Naming the element with UniqueID makes the browser post its value under the key that
			// LoadPostData receives as postDataKey.
			writer.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID);
			
			if(AutoPostBack && this.Page != null)
			{
				string script = this.Page.GetPostBackClientEvent(this,"");

				// An onchange handler set by the page is placed before the postback script and
				// removed from Attributes, so base.AddAttributesToRender does not write it a
				// second time.
				if(Attributes.Count > 0)
				{
					string attributesOnchange = Attributes["onchange"];

					if(attributesOnchange != null)
					{
						script = attributesOnchange + script;
						Attributes.Remove("onchange");
					}
				}
				
				writer.AddAttribute(HtmlTextWriterAttribute.Onchange, script);
				writer.AddAttribute("language", "javascript");
			}

			base.AddAttributesToRender(writer);
		}

		protected override void Render(HtmlTextWriter writer)
		{
			if (!RichTextMode)
			{
				AddAttributesToRender(writer);
				writer.RenderBeginTag( HtmlTextWriterTag.Textarea );
				HttpUtility.HtmlEncode(Text, writer);
				writer.RenderEndTag();
			}
		}

		/// <summary>
		/// Literal markup between the tags becomes the initial Text; any other child control raises
		/// an HttpException.
		/// </summary>
		protected override void AddParsedSubObject(Object obj)
		{
			if(!(obj is System.Web.UI.LiteralControl))
			{
				throw new HttpException(String.Format("'{0}' cannot have children of type '{1}'.", "TextBox", obj.GetType().Name.ToString()));
			}
			else
			{
				Text = ((LiteralControl)obj).Text;
			}
		}

		[
		Bindable(true), 
		Category("Appearance"), 
		DefaultValue(""), 
		DescriptionAttribute("TextBox_Text"), 
		PersistenceMode(PersistenceMode.EncodedInnerDefaultProperty)
		]
		public string Text
		{
			get
			{
				// Unset text reads as an empty string, never null.
				string s = (string)this.ViewState["Text"];
				if (s != null)
				{
					return s;
				}
				return string.Empty;
			}
			set
			{
				this.ViewState["Text"] = value;
			}
		}

		[DescriptionAttribute("Automatically posts back when events occur"), CategoryAttribute("Behavior"), DefaultValue(false)]
		public bool AutoPostBack
		{
			get
			{
				object savedState = this.ViewState["AutoPostBack"];
				return ((savedState != null) && ((bool)savedState));
			}
			set
			{
				this.ViewState["AutoPostBack"] = value;
			}
		}

		[DescriptionAttribute("Determines if this editor is in rich text mode"), CategoryAttribute("Behavior"), DefaultValue(false)]
		public bool RichTextMode
		{
			get
			{
				object savedState = this.ViewState["RichTextMode"];
				return ((savedState != null) && ((bool)savedState));
			}
			set
			{
				this.ViewState["RichTextMode"] = value;
			}
		}

		void IPostBackDataHandler.RaisePostDataChangedEvent()
		{
			OnTextChanged(System.EventArgs.Empty);
		}

		bool IPostBackDataHandler.LoadPostData(string postDataKey, System.Collections.Specialized.NameValueCollection postCollection)
		{
			// A missing posted value reads as null and differs from Text, so it counts as a
			// change; the getter then returns an empty string.
			if (Text != postCollection[postDataKey])
			{
				Text = postCollection[postDataKey];
				return true;
			}

			return false;
		}
	}
}
