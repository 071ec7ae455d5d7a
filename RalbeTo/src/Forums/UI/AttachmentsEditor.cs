/*
 * Web control for uploading and removing a message's attachments. It renders the current list with
 * remove links, plus an upload box, through a theme layout, and it handles the "attach" and
 * "remove_<id>" postbacks it creates. The attachment list and the list of attachments awaiting
 * deletion live in ViewState, so they survive postbacks, and each is null rather than empty when
 * it holds nothing. Uploads are saved at once with no message ID; Commit later binds them to
 * MessageID and deletes the pending removals, while Rollback deletes the unbound uploads. NoLoad
 * must be set before MessageID to stop that setter loading saved attachments.
 */
using System;
using System.Collections;
using RalbeTo.UI;
using RalbeTo.Security;
using RalbeTo.Forums.Components;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web;
using System.IO;

namespace RalbeTo.Forums.UI
{
    internal class AttachmentsEditor : ControlBase, INamingContainer, IPostBackEventHandler
    {
        #region Control Fields
        protected HtmlInputFile _uploadFile;
        #endregion
        #region Fields
        /// <summary>
        /// When true, setting MessageID keeps the list already in ViewState instead of loading
        /// attachments from storage.
        /// </summary>
        private bool _noload = false;

        #endregion
        #region Constructor
        public AttachmentsEditor()
        {

        }
        #endregion
        #region Setup Methods
        protected override void CreateChildControls()
        {
            _uploadFile = new HtmlInputFile();
            Controls.Add(_uploadFile);
            _uploadFile.Attributes["class"] = "PostFile";
        }
        #endregion
        #region Rendering methods
        protected override void Render(HtmlTextWriter writer)
        {
            RalbeTo.Components.Theme.ILayoutProvider lp = GetLayoutProvider();
            IDictionary layoutParams = lp.GetParameterSet();
            ArrayList a = Attachments;
            if (a != null)
            {
                ArrayList files = new ArrayList();
                foreach(Components.Attachment attach in a)
                {
                    IDictionary filesParams = lp.GetParameterSet();
                    filesParams["AttachmentLink"] = HttpUtility.HtmlEncode(ForumContext.Current.GetAttachmentLink(attach.ID));
                    filesParams["AttachmentFile"] = HttpUtility.HtmlEncode(attach.Filename);
                    filesParams["AttachmentSize"] = HttpUtility.HtmlEncode(RalbeTo.Context.Current.FormatSize(attach.FileSize));
                    // The postback argument for attachment 42 is "remove_42", which
                    // RaisePostBackEvent splits at the underscore into Remove(42).
                    filesParams["RemoveLink"] = Page.GetPostBackClientHyperlink(this, "remove_" + attach.ID);
                    files.Add(filesParams);
                }
                // The Attachments key is set only when the list is non-null, so an empty editor
                // passes the layout no list at all.
                layoutParams["Attachments"] = files;
            }
            layoutParams["AttachLink"] = Page.GetPostBackClientHyperlink(this, "attach");
            AddToParameters(layoutParams, "AttachmentUploadBox", _uploadFile);

            writer.Write(lp.GetLayout("SD_AttachmentsEditor").ApplySection("Layout", layoutParams));
        }
        #endregion
        #region Properties
        public int MessageID
        {
            get
            {
                // Properties call EnsureChildControls first so the upload input exists however
                // early in the page cycle they run.
                EnsureChildControls();

                object o = ViewState["messageID"];
                // Nothing stored means no message yet, reported as Settings.Current.NullIntID.
                if (o == null)
                    return Settings.Current.NullIntID;

                return (int) o;
            }
            set
            {
                EnsureChildControls();
                ViewState["messageID"] = value;
                // we need to load our attachments if we have one
                if (value != Settings.Current.NullIntID && !_noload)
                {
                    // Loading replaces whatever list ViewState held, and zero results store null
                    // to keep the null-for-empty rule.
                    Components.Attachment[] attachments = Components.Attachment.LoadAll(value);
                    if (attachments.Length > 0)
                    {
                        Attachments = new ArrayList(attachments);
                    }
                    else
                    {
                        Attachments = null;
                    }
                }

                if (value == Settings.Current.NullIntID)
                {
                    // The load step is skipped for NullIntID, so this acts on the list carried
                    // over in ViewState.
                    if (Attachments != null)
                    {
                        foreach (Components.Attachment a in Attachments)
                        {
                            a.Duplicate();
                        }
                    }
                }
            }
        }

        public bool NoLoad
        {
            set
            {
                _noload = value;
            }
        }

        protected ArrayList Attachments
        {
            get {
                EnsureChildControls();

                // The getter returns the list instance held in ViewState, so Add on the result
                // updates the stored list; Attachment objects must be serializable for ViewState.
                return ViewState["attachments"] as ArrayList;
            }
            set {
                EnsureChildControls();
                ViewState["attachments"] = value;
            }
        }

        protected ArrayList DeletedAttachments
        {
            get {
                EnsureChildControls();

                return ViewState["deletedAttachments"] as ArrayList;
            }
            set {
                EnsureChildControls();
                ViewState["deletedAttachments"] = value;
            }
        }
        #endregion
        #region Data Methods
        public void Commit()
        {
            Commit(true);
        }
        public void Commit(bool zeroList)
        {
            // With no message to bind to, committing discards the unbound uploads exactly as
            // Rollback does.
            if (MessageID == Settings.Current.NullIntID)
            {
                Rollback();
                return;
            }

            // With every attachment removed the list is null, but the removed ones must still be deleted.
            ArrayList a = Attachments;
            if (a == null)
                a = new ArrayList();

            // Only uploads not yet tied to a message are bound and saved. For example, with
            // MessageID 7 and a list holding A (no message) and B (message 7), only A is saved,
            // now with MessageID 7.
            foreach (Components.Attachment attachment in a)
            {
                if (attachment.MessageID == Settings.Current.NullIntID)
                {
                    attachment.MessageID = MessageID;
                    attachment.Save();
                }
            }

            // Passing false keeps the list in ViewState after the commit.
            if (zeroList)
                Attachments = null;

            a = DeletedAttachments;
            if (a == null)
                return;

            foreach (Components.Attachment attachment in a)
            {
                Components.Attachment.Delete(attachment.ID);
            }

            DeletedAttachments = null;

        }

        /// <summary>
        /// Deletes uploads that never got a message ID and clears the list; attachments already
        /// bound to a message and the pending-delete list stay untouched.
        /// </summary>
        public void Rollback()
        {
            ArrayList a = Attachments;
            if (a == null)
                return;

            foreach (Components.Attachment attachment in a)
            {
                if (attachment.MessageID == Settings.Current.NullIntID)
                    Components.Attachment.Delete(attachment.ID);
            }

            Attachments = null;
        }

        protected void AddAttachmentToList(Components.Attachment x)
        {
            // A new list is stored first, and the next getter call returns that same stored
            // instance, so the Add lands in ViewState.
            if (Attachments == null)
            {
                Attachments = new ArrayList();
                Attachments.Add(x);
            }
            else
            {
                Attachments.Add(x);
            }
        }

        protected void AddAttachmentToDeletedList(Components.Attachment x)
        {
            if (DeletedAttachments == null)
            {
                DeletedAttachments = new ArrayList();
                DeletedAttachments.Add(x);
            }
            else
            {
                DeletedAttachments.Add(x);
            }
        }

        public void AttachNew()
        {
            EnsureChildControls();

            // A missing or empty file is ignored silently.
            if (_uploadFile.PostedFile == null || _uploadFile.PostedFile.ContentLength <= 0)
                return;

            Components.Attachment x = Components.Attachment.NewAttachment();
            // GetFileName strips any client-side directory part from the posted name.
            x.Filename = Path.GetFileName(_uploadFile.PostedFile.FileName);
            x.FileSize = _uploadFile.PostedFile.ContentLength;
            x.ContentType = _uploadFile.PostedFile.ContentType;
            if (!x.IsValid)
            {
                // An invalid attachment is reported to the context, and nothing is read or saved.
                RalbeTo.Context.Current.AddInvalidComponent(x);
                return;
            }

            byte[] buffer = new byte[_uploadFile.PostedFile.ContentLength];
            // A single Read call may return fewer bytes than asked for, so it reads until the buffer is
            // full or the stream ends.
            int read = 0, n;
            while (read < buffer.Length && (n = _uploadFile.PostedFile.InputStream.Read(buffer, read, buffer.Length - read)) > 0)
                read += n;
            x.Content = buffer;
            x.Save();
            // Content is cleared after saving so the object kept in the ViewState list no longer
            // holds the file bytes.
            x.Content = null;
            AddAttachmentToList(x);
        }

        protected void Remove(int id)
        {
            ArrayList a = Attachments;
            if (a == null)
                return;

            int index = -1;
            // The loop does not stop at a match, so with duplicate IDs the last one is removed; an
            // unknown ID leaves everything as it is.
            for (int i = 0; i < a.Count; i++)
            {
                if (((Components.Attachment) a[i]).ID == id)
                    index = i;
            }
            if (index == -1)
                return;

            Components.Attachment x = a[index] as Components.Attachment;
            // An upload never bound to a message is deleted at once, while a bound one is only
            // queued for deletion until Commit.
            if (x.MessageID == Settings.Current.NullIntID)
                Components.Attachment.Delete(x.ID);
            else
                AddAttachmentToDeletedList(x);

            Attachments.RemoveAt(index);
            // An emptied list is stored as null.
            if (Attachments.Count == 0)
            {
                Attachments = null;
            }

            
        }
        #endregion
        #region Postback interaction Methods
        void IPostBackEventHandler.RaisePostBackEvent(string eventArgument)
        {
            string[] args = eventArgument.Split('_');
            // Commands other than "attach" and "remove" are ignored.
            switch (args[0])
            {
                case "attach":
                    AttachNew();
                    break;
                case "remove":
                    Remove(Convert.ToInt32(args[1]));
                    break;
            }
        }
        #endregion
    }
}
