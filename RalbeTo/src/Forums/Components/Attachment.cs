/*
 * Stores forum attachments as rows in a database table and purges rows that never got linked to a
 * message. A new attachment comes from NewAttachment and is filled through the property setters,
 * which record broken validation rules and mark the object dirty. The first save reaches Insert,
 * and later saves reach Update, which only changes the message link. Load and LoadWithData read
 * one row, without or with the file bytes, while LoadAll reads a message's attachments without
 * bytes. A timer built by CreateTimer periodically calls the date-based Delete, which removes old
 * rows whose messageID is null.
 */
using System;
using System.Data;
using RalbeTo.Core;
using System.Web.Security;
using System.Collections;
using System.IO;
using RalbeTo.Security;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;

namespace RalbeTo.Forums.Components {
 /// <summary>
 /// Class that represents a forums attachment.
 /// </summary>
 [TimerAttribute("DeadLetter_AttachmentCleanup")]
 [Serializable()]
 public class Attachment : ComponentBase {
  public const string tableName = "Attachment";

  #region Timer stuff

  /// <summary>
  /// The setting is read in minutes and converted to seconds, so a setting of 15 gives 900 and the
  /// cleanup runs every fifteen minutes.
  /// </summary>
  private static int AttachmentCycle {
   get {
    return Convert.ToInt32(Settings.Current.GetValue(Core.Settings.CoreSettingsProvider.AttachmentRemovalCycleKey)) * 60;
   }
  }

  /// <summary>
  /// How long an unlinked attachment survives, also read in minutes and returned in seconds; a
  /// setting of 1440 gives 86400, one day.
  /// </summary>
  private static int KeepAttachment {
   get {
    return Convert.ToInt32(Settings.Current.GetValue(Core.Settings.CoreSettingsProvider.KeepUnlinkedAttachmentsKey)) * 60;
   }
  }

  /// <summary>
  /// Limit in bytes, compared with the content array length; zero or a negative value turns the
  /// size check off.
  /// </summary>
  private static int MaxSize {
   get {
    return Convert.ToInt32(Settings.Current.GetValue(Core.Settings.CoreSettingsProvider.MaxAttachmentSizeKey));
   }
  }

  public static System.Threading.Timer CreateTimer(string name) {
   // Due time and period are the same, so the first cleanup runs one full cycle after the timer is
   // created, not at once.
   return new System.Threading.Timer(new System.Threading.TimerCallback(Attachment.KillOldAttachments), null, TimeSpan.FromSeconds(AttachmentCycle), TimeSpan.FromSeconds(AttachmentCycle));
  }

  protected static void KillOldAttachments(object state) {
   if (Settings.Current.Installing)
    return; // dont use timer while installing

   try {
    // Cutoff is now minus the keep time; with KeepAttachment at 86400, only unlinked rows created
    // more than a day ago are removed.
    Attachment.Delete(DateTime.UtcNow.AddSeconds(-KeepAttachment));
   } catch (Exception ex) {
    // Exceptions are recorded and not rethrown, so a database failure stays inside the timer
    // callback.
    RalbeTo.Components.ExceptionTracker.RecordException(ex);
   }
  }

  #endregion


  #region member data

  /// <summary>
  /// NullIntID means "no row yet" for _id and "linked to no message" for _messageID; Insert and
  /// Update write the latter as a database NULL.
  /// </summary>
  private int _id = Settings.Current.NullIntID;
  private int _messageID = Settings.Current.NullIntID;
  private string _filename = null;
  private string _extension = null;
  private string _contentType = null;
  private long _fileSize = 0;
  private DateTime _created = Settings.Current.NullDateTime;
  private byte[] _content = null;

  #endregion

  #region Properties
  public int ID {
   get { return _id; }
  }

  public int MessageID {
   get { return _messageID; }
   set {
    if (_messageID != value) {
     _messageID = value;
     this.MarkDirty();
    }
   }
  }

  public string Filename {
   get { return _filename; }
   set {
    // Filename, FileSize and ContentType can only be set before the first save, because Update
    // writes nothing but messageID.
    if (!this.IsNew)
     throw new InvalidOperationException("Cannot set filename after attachement has been created.");

    if (value == null)
     value = string.Empty; // null not allowed (typed dataset)

    // The stored value is lowercased but the comparison uses only the trimmed input, so setting
    // "A.TXT" over "a.txt" runs the rules and marks dirty again.
    if (_filename != value.Trim()) {
     _filename = value.Trim().ToLower();
     BrokenRules.Assert("FilenameReq", "Filename is a required field.", "Filename", _filename == string.Empty);
     BrokenRules.Assert("FilenameLen", "Filename must be 256 characters or less", "Filename", _filename.Length > 256);

     // The extension is only taken from a non-empty name; "notes.tar.gz" yields ".gz", and a name
     // without a dot yields an empty extension.
     if (_filename != string.Empty) {
      // only parse extension if we are setting the filename
      _extension = System.IO.Path.GetExtension(_filename).ToLower();
      
      // The banned list is read from the database on each filename change; IsBanned lowercases and
      // trims the value, then needs an exact match with a stored entry, which includes the leading
      // period.
      BrokenRules.Assert("FilenameType", string.Format("Files with extensions {0} have been banned as attachments.", _extension), "Filename", BannedExtension.LoadAll().IsBanned(_extension));
     }
     this.MarkDirty();
    }
   }
  }

  public long FileSize {
   get { return _fileSize; }
   set {
    if (!this.IsNew)
     throw new InvalidOperationException("Cannot set fileSize after attachement has been created.");

    if (_fileSize != value) {
     _fileSize = value;
     this.MarkDirty();
    }
   }
  }

  public string Extension {
   get { return _extension; }
  }

  public string ContentType {
   get { return _contentType; }
   set {
    if (!this.IsNew)
     throw new InvalidOperationException("Cannot set contentType after attachement has been created.");

    if (value == null)
     value = string.Empty; // db wont allow nulls right now

    if (_contentType != value.Trim()) {
     _contentType = value.Trim().ToLower();
     BrokenRules.Assert("ContentTypeReq", "ContentType is a required field.", "ContentType", _contentType == string.Empty);
     BrokenRules.Assert("ContentTypeLen", "ContentType must be 64 characters or less", "ContentType", _contentType.Length > 64);
     this.MarkDirty();
    }
   }
  }

  public DateTime Created {
   get { 
    // _created is only filled by Load, Insert or Duplicate, so before a save it holds no real
    // time.
    if(IsNew) throw new InvalidOperationException("Cannot access Created until message is saved.");
    return _created; 
   }
  }

  public byte[] Content {
   get { return _content; }
   set {
    _content = value;

    // don't allow files larger than "MaxSize" upload.
    BrokenRules.Assert("MaxSize", string.Format("Attachment must be smaller than {0}.", Context.Current.FormatSize(MaxSize)), MaxSize > 0 && _content.Length > MaxSize);

    this.MarkDirty();
   }
  }
  #endregion

  private Attachment() {
  }

  /// <summary>
  /// LoadWithData also fetches the content column; Load leaves Content null, which keeps listings
  /// light.
  /// </summary>
  public static Attachment LoadWithData(int id) {
    Attachment c = new Attachment();
    c.Load(new Criteria(id, true));
    return c;
  }    
  public static Attachment Load(int id) {
    Attachment c = new Attachment();
    c.Load(new Criteria(id, false));
    return c;
  }

  public static Attachment NewAttachment() {
    return new Attachment();
  }

  #region Data access
  protected override void Load(object criteria) {
   Criteria pcrit = criteria as Criteria;
   using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
    cn.Open();
    // Snapshot isolation reads a consistent version without blocking writers; SQL Server only
    // allows it when snapshot isolation is enabled on the database.
    SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Snapshot);
    try {
     using (SqlCommand cm = cn.CreateCommand()) {
      cm.Transaction = trans;
      // The doubled braces come out of this Format as a literal {0} after the table name is filled
      // in; the next Format puts ", content" or nothing there.
      cm.CommandText = string.Format("SELECT id, filename, messageID, extension, contentType, fileSize, created{{0}} FROM {0} WHERE (id = @id)", Settings.Current.FormatTableName(tableName));
      if (pcrit.loadContent)
       cm.CommandText = string.Format(cm.CommandText, ", content");
      else
       cm.CommandText = string.Format(cm.CommandText, "");

      cm.Parameters.Add("@id", pcrit.id);
      using (SqlDataReader reader = cm.ExecuteReader()) {
       // A missing id throws DataNotFoundException, which the catch below rolls back and rethrows.
       if (!reader.Read())
        throw new DataNotFoundException(this.GetType(), pcrit.id, pcrit.loadContent);
       LoadFromReader(reader);
      }
     }
     trans.Commit();
    } catch {
     trans.Rollback();
     throw;
    }
   }
   this.MarkOld();
  }
  protected override void LoadFromReader(IDataReader reader) {
   this._id = Convert.ToInt32(reader["id"]);
   if (!reader.IsDBNull(reader.GetOrdinal("messageID")))
    this._messageID = Convert.ToInt32(reader["messageID"]);
   else
    this._messageID = Settings.Current.NullIntID;
   this._filename = Convert.ToString(reader["filename"]);
   this._extension = Convert.ToString(reader["extension"]);
   this._contentType = Convert.ToString(reader["contentType"]);
   this._fileSize = Convert.ToInt32(reader["fileSize"]);
   this._created = Convert.ToDateTime(reader["created"]);
   // Eight columns means the content column was selected; Load without content and LoadAll return
   // seven, leaving _content null.
   if (reader.FieldCount == 8)
    this._content = (byte[])reader["content"];

   this.MarkOld();
  }

  protected override void Insert() {
   // Content must be set before the first save.
   if (_content == null) throw new InvalidOperationException("cannot save attachment with null content");
   using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
    cn.Open();
    SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Serializable);
    try {
     _created = DateTime.UtcNow; // created must be in UTC, forums all in UTC (goofy enough)
     using (SqlCommand cm = cn.CreateCommand()) {
      cm.Transaction = trans;
      cm.CommandText = string.Format("INSERT INTO {0} (filename, messageID, extension, contentType, fileSize, created, content) VALUES (@filename, @messageID, @extension, @contentType, @fileSize, @created, @content);SELECT @@IDENTITY;", Settings.Current.FormatTableName(tableName));
      cm.Parameters.Add("@filename", _filename);
      // NullIntID becomes a database NULL, which leaves the row unlinked and open to the timed
      // cleanup until Update links it.
      cm.Parameters.Add("@messageID", _messageID == Settings.Current.NullIntID ? DBNull.Value : (object)_messageID);
      cm.Parameters.Add("@extension", _extension);
      cm.Parameters.Add("@contentType", _contentType);
      cm.Parameters.Add("@fileSize", _fileSize);
      cm.Parameters.Add("@created", _created);
      cm.Parameters.Add("@content", _content);
      // SELECT @@IDENTITY, run in the same batch right after the insert, returns the new row's id.
      _id = Convert.ToInt32(cm.ExecuteScalar());
     }
     trans.Commit();
    } catch { trans.Rollback(); throw; }
   }
   this.MarkOld();
  }

  protected override void Update() {
   using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
    cn.Open();
    SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Serializable);
    try {
     using (SqlCommand cm = cn.CreateCommand()) {
      cm.Transaction = trans;
      // Setting MessageID and saving links the row, which keeps it from the unlinked cleanup;
      // setting NullIntID and saving unlinks it again.
      cm.CommandText = string.Format("UPDATE {0} set messageID = @messageID where id = @id;", Settings.Current.FormatTableName(tableName));
      cm.Parameters.Add("@id", _id);
      cm.Parameters.Add("@messageID", _messageID == Settings.Current.NullIntID ? DBNull.Value : (object)_messageID);
      cm.ExecuteNonQuery();
     }
     trans.Commit();
    } catch { trans.Rollback(); throw; }
   }
   this.MarkOld();
  }

  /// <summary>
  /// Delete every attachment that is unlinked (null messageID) with a creation date older than the value.
  /// </summary>
  public static void Delete(DateTime olderThan) {
   using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
    cn.Open();
    SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Serializable);
    try {
     using (SqlCommand cm = cn.CreateCommand()) {
      cm.Transaction = trans;
      // Linked rows are kept, because the filter requires messageID IS NULL.
      cm.CommandText = string.Format("DELETE FROM {0} WHERE (created < @olderThan) AND (messageID IS NULL)", Settings.Current.FormatTableName(tableName));
      cm.Parameters.Add("@olderThan", olderThan);
      cm.ExecuteNonQuery();                        
     }
     trans.Commit();
    } catch { trans.Rollback(); throw; }
   }
  }

  /// <summary>
  /// Duplicate the current attachment, save new copy of attachement to database as the new ID for this object
  /// </summary>
  public void Duplicate() {
   using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
    cn.Open();
    SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Serializable);
    try {
     // The copy gets a fresh creation time, so its keep period starts now.
     _created = DateTime.UtcNow;
     _messageID = Settings.Current.NullIntID; // new add attachment objs -> unlink
     using (SqlCommand cm = cn.CreateCommand()) {
      cm.Transaction = trans;
      // The copy is made inside the database, so the content is never loaded into memory. When no row has @id,
      // nothing is inserted and @@IDENTITY holds whatever the last identity on the connection was.
      cm.CommandText = string.Format("INSERT INTO {0} (messageID, filename, extension, contentType, fileSize, created, content) SELECT null, filename, extension, contentType, fileSize, @created, content FROM {0} WHERE (id = @id); SELECT @@IDENTITY;", Settings.Current.FormatTableName(tableName));
      cm.Parameters.Add("@id", _id);
      cm.Parameters.Add("@created", _created);
      // From here on, the object refers to the copy and not to the source row.
      _id = Convert.ToInt32(cm.ExecuteScalar());
     }
     trans.Commit();
    } catch { trans.Rollback(); throw; }
   }
  }

  /// <summary>
  /// Removes the row whether or not it is linked to a message.
  /// </summary>
  public static void Delete(int id) {
   using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
    cn.Open();
    SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Serializable);
    try {
     using (SqlCommand cm = cn.CreateCommand()) {
      cm.Transaction = trans;
      cm.CommandText = string.Format("Delete from {0} where id = @id", Settings.Current.FormatTableName(tableName));
      cm.Parameters.Add("@id", id);
      cm.ExecuteNonQuery();
     }
     trans.Commit();
    } catch { trans.Rollback(); throw; }
   }
  }
  #endregion
  #region Collections of Attachments
  /// <summary>
  /// Load all attachments linked to the given messageID.
  /// </summary>
  public static Attachment[] LoadAll(int messageID) {
   ArrayList list = new ArrayList();
   using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
    cn.Open();
    SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Snapshot);
    try {
     using (SqlCommand cm = cn.CreateCommand()) {
      cm.Transaction = trans;
      // Content is left out, so each returned attachment has null Content; unlinked rows, stored
      // as NULL, never match, because SQL equality never matches NULL.
      cm.CommandText = string.Format("SELECT id, filename, messageID, extension, contentType, fileSize, created FROM {0} WHERE (messageID = @id)", Settings.Current.FormatTableName(tableName));
      cm.Parameters.Add("@id", messageID);
      using (SqlDataReader reader = cm.ExecuteReader()) {
       while (reader.Read()) {
        Attachment c = new Attachment();
        c.LoadFromReader(reader);
        list.Add(c);
       }
      }
     }
     trans.Commit();
    } catch { trans.Rollback(); throw; }
   }
   // An empty array, not null, is returned when no rows match.
   return (Attachment[])list.ToArray(typeof(Attachment));
  }



  #endregion

  /// <summary>
  /// Computes an HMAC-SHA256, keyed with the UTF-8 bytes of the user's Password, over a string
  /// holding the attachment ID and the user ID, and returns it Base64-encoded. The hash changes
  /// when the password value changes, and it differs between users for the same attachment.
  /// </summary>
  public static string GetValidationHash(User user, int attachmentID) {
   using (HMACSHA256 mac = new HMACSHA256(Encoding.UTF8.GetBytes(user.Password ?? string.Empty))) {
    return Convert.ToBase64String(mac.ComputeHash(Encoding.UTF8.GetBytes(string.Format("Attachment verification uzerid={1} attachmentID {0}", attachmentID, user.ID))));
   }
  }

  #region Private classes

  /// <summary>
  /// Tells Load which row to read and whether to fetch content; loadContent defaults to false, so
  /// the one-argument constructor loads without content.
  /// </summary>
  [Serializable]
  private class Criteria {
   public int id;
   public bool loadContent = false;
   public Criteria(int _id) {
    id = _id;
   }
   public Criteria(int _id, bool _loadContent) {
    id = _id;
    loadContent = _loadContent;
   }
  }
  #endregion
 }
}
