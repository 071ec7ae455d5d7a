using System;
using RalbeTo.Core;
using System.Data;
using System.Data.SqlClient;
using RalbeTo.Security;
using System.Xml.Serialization;
using System.IO;
using System.Diagnostics;

namespace RalbeTo.Forums.Components {
 [Serializable()]
 [Permission("Manage Banned File Extensions", "The ability to manage file extensions that are banned from being uploaded as attachments.", "91e87d2f-3467-44ca-8af7-4606dc2b5d0d")]
 public class BannedExtension : ComponentBase {

  /// <summary>
  /// Guid of the manage banned stuff
  /// </summary>
  public const string ManagePermission = "91e87d2f-3467-44ca-8af7-4606dc2b5d0d";

  public const string tableName = "BannedExtensions";

  /// <summary>
  /// Convert funky xml structure to object.
  /// </summary>
  [XmlRoot("BannedExtension", IsNullable = false)]
  public struct BannedExtensionProxy {
   private string _extension;

   /// <summary>
   /// Default constructor
   /// </summary>
   /// <param name="extension"></param>
   public BannedExtensionProxy(string extension) {
    _extension = extension;
   }

   /// <summary>
   /// _extension of the banned extension.
   /// </summary>
   public string Extension {
    get { return _extension; }
    set { _extension = value; }
   }
  }

  /// <summary>
  /// Converts from the proxy to a BannedExtension component
  /// </summary>
  /// <param name="proxy"></param>
  /// <returns></returns>
  public static explicit operator BannedExtension(BannedExtensionProxy proxy) {
   // Goes through the Extension setter, so normalisation and the duplicate lookup run for every
   // imported item.
   return BannedExtension.NewBannedExtension(proxy.Extension);
  }

  /// <summary>
  /// Converts from BannedExtension to a proxy
  /// </summary>
  /// <param name="extension"></param>
  /// <returns></returns>
  public static explicit operator BannedExtensionProxy(BannedExtension extension) {
   return new BannedExtensionProxy(extension.Extension);
  }

  /// <summary>
  /// Generate a serialized list of all banned extensions
  /// </summary>
  /// <param name="output">Stream that the data will be output to.</param>
  public static void ExportAll(Stream output) {
   BannedExtensionCollection list = GetAllBannedExtensions();
   // convert to proxy object
   BannedExtensionProxy[] proxies = new BannedExtensionProxy[list.Count];
   for (int i = 0; i < proxies.Length; i++) {
    proxies[i] = (BannedExtensionProxy)list[i];
   }
   // The root element is "BannedExtensions", with one BannedExtensionProxy element per item. Import
   // must use the same root attribute or deserialising fails.
   XmlSerializer s = new XmlSerializer(typeof(BannedExtensionProxy[]), new XmlRootAttribute(BannedExtension.tableName));
   s.Serialize(output, proxies);
  }

  /// <summary>
  /// Import BannedExtensions from the output of ExportAll
  /// </summary>
  /// <param name="input"></param>
  /// <returns></returns>
  public static bool Import(Stream input) {
   try {
    XmlSerializer s = new XmlSerializer(typeof(BannedExtensionProxy[]), new XmlRootAttribute(BannedExtension.tableName));
    BannedExtensionProxy[] list = (BannedExtensionProxy[])s.Deserialize(input);
    // Each item is saved on its own with no shared transaction, so a failure part way through
    // leaves the earlier items saved.
    foreach (BannedExtensionProxy px in list) {
     BannedExtension ext = (BannedExtension)px;
     ext.Save();
    }
   } catch {
    // Every failure returns false, including a permission refusal from Insert and a parse error.
    return false;
   }
   return true;
  }

  private int _id = Settings.Current.NullIntID;
  private string _extension = null;

  private BannedExtension(int id, string extension) {
   _id = id;
   _extension = extension;
   // Rows read from the database are marked old, so Save on them updates rather than inserts.
   MarkOld();
  }

  private BannedExtension() {

  }

  /// <summary>
  /// Create a new banned extension, the extension must be unique, will start with a period (.).
  /// </summary>
  /// <param name="extension"></param>
  /// <returns></returns>
  public static BannedExtension NewBannedExtension(string extension) {
   BannedExtension ext = new BannedExtension();
   ext.Extension = extension;
   return ext;
  }

  /// <summary>
  /// Load all banned extensions.
  /// </summary>
  /// <returns></returns>
  public static BannedExtensionCollection LoadAll() {
   Trace.WriteLine("LoadAll", "BannedExtension");
   return GetAllBannedExtensions();
  }

  /// <summary>
  /// ID of this banned extension.
  /// </summary>
  public int ID {
   get { return _id; }
  }

  /// <summary>
  /// the extension itself, all lowercase. Max length 16 !
  /// </summary>
  public string Extension {
   get { return _extension; }
   set {
    // A null value throws here. "exe", " exe" and ".exe" all normalise to ".exe"; an empty value
    // stays empty.
    value = value.Trim();
    if (value.Length > 0 && !value.StartsWith("."))
     value = "." + value;

    if (_extension != value.Trim().ToLower()) {
     _extension = value.Trim().ToLower();
      
     this.BrokenRules.Assert("ExtensionReq", "Extension is a required field.", "Extension", _extension == string.Empty);
     this.BrokenRules.Assert("ExtensionLen", "Extension must be 16 characters or less.", "Extension", _extension.Length > 16);

     // if it's a valid extension, check if it already exists :P
     if (!this.BrokenRules.IsBroken("ExtensionReq") && !this.BrokenRules.IsBroken("ExtensionLen")) {
      int nid = this.FindIDByExtension(_extension.ToString());
      // Finding the row's own ID does not count as a duplicate, so renaming a saved extension to
      // itself passes.
      this.BrokenRules.Assert("ExtensionDup", "Extension already exists.", "Extension", nid != Settings.Current.NullIntID && nid != _id);
     }
     
     this.MarkDirty();
    }
   }
  }
  #region Support for searching by extension
  protected virtual int FindIDByExtension(string ext) {
   int id = Settings.Current.NullIntID;
   using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
    cn.Open();
    SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Snapshot);
    try {
     using (SqlCommand cm = cn.CreateCommand()) {
      cm.Transaction = trans;
      // The argument is not used; the query reads _extension, compared as it is.
      cm.CommandText = string.Format("select id from {0} where extension = @extension", Settings.Current.FormatTableName(tableName));
      cm.Parameters.Add("@extension", _extension);
      object o = cm.ExecuteScalar();
      if (o != null && !Convert.IsDBNull(o))
       id = Convert.ToInt32(o);
     }
     trans.Commit();
    } catch {
     trans.Rollback();
     throw;
    }
   }
   return id;
  }
  #endregion
  protected override void Insert() {
   // The permission check sits in the data methods themselves, so every save path enforces it,
   // including Import.
   if (!User.CurrentUser.HasPermission(ManagePermission))
    throw new System.Security.SecurityException("Current user cannot execute this function");
   using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
    cn.Open();
    SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Serializable);
    try {
     using (SqlCommand cm = cn.CreateCommand()) {
      cm.Transaction = trans;
      cm.CommandText = string.Format("Insert into {0} (extension) values(@extension);SELECT @@IDENTITY", Settings.Current.FormatTableName(tableName));
      cm.Parameters.Add("@extension", Extension.ToString());
      _id = Convert.ToInt32(cm.ExecuteScalar());
     }
     trans.Commit();
    } catch {
     trans.Rollback();
     throw;
    }
   }
   this.MarkOld();
  }

  protected override void Update() {
   if (!User.CurrentUser.HasPermission(ManagePermission))
    throw new System.Security.SecurityException("Current user cannot execute this function");
   using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
    cn.Open();
    SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Serializable);
    try {
     using (SqlCommand cm = cn.CreateCommand()) {
      cm.Transaction = trans;
      cm.CommandText = string.Format("Update {0} set extension = @extension where id = @id", Settings.Current.FormatTableName(tableName));
      cm.Parameters.Add("@id", this.ID);
      cm.Parameters.Add("@extension", Extension.ToString());
      cm.ExecuteNonQuery();
     }
     trans.Commit();
    } catch {
     trans.Rollback();
     throw;
    }
   }
   this.MarkOld();
  }

  public static void Delete(int id) {
   if (!User.CurrentUser.HasPermission(ManagePermission))
    throw new System.Security.SecurityException("Current user cannot execute this function");
   using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
    cn.Open();
    // Unlike the other writes in this class, this delete uses Snapshot isolation rather than
    // Serializable.
    SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Snapshot);
    try {
     using (SqlCommand cm = cn.CreateCommand()) {
      cm.Transaction = trans;
      cm.CommandText = string.Format("delete from {0} where id = @id", Settings.Current.FormatTableName(tableName));
      cm.Parameters.Add("@id", id);
      cm.ExecuteNonQuery();
     }
     trans.Commit();
    } catch {
     trans.Rollback();
     throw;
    }
   }
  }

  #region Support Classes
  /// <summary>
  /// Strongly-typed collection of banned extension objects.
  /// </summary>
  [Serializable] public sealed class BannedExtensionCollection : ComponentCollectionBase {
   public BannedExtensionCollection() {
   }

   public int Add(BannedExtension o) {
    return base.InnerList.Add(o);
   }

   public new BannedExtension this[int index] {
    get { return base.InnerList[index] as BannedExtension; }
   }

   public BannedExtension FindByID(int id) {
    foreach (BannedExtension ext in base.InnerList)
     if (ext.ID == id)
      return ext;
    return null;
   }

   public BannedExtension FindByExtension(string ext) {
    ext = ext.ToLower().Trim();
    foreach (BannedExtension extension in base.InnerList)
     if (extension.Extension.ToString() == ext)
      return extension;
    return null;
   }

   /// <summary>
   /// Expects the dotted form, as Attachment passes it. Plain "exe" never matches the stored
   /// ".exe".
   /// </summary>
   public bool IsBanned(string value) {
    value = value.ToLower().Trim();
    foreach (BannedExtension ext in base.InnerList)
     if (ext.Extension == value)
      return true;
    return false;
   }
  }

  [Serializable]
  private class Criteria {
   public object _criteria;
   public Criteria(object o) {
    _criteria = o;
   }
  }
  #endregion
  #region static load stuff
  protected static BannedExtensionCollection GetAllBannedExtensions() {
   BannedExtensionCollection list = new BannedExtensionCollection();
   using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
    cn.Open();
    SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Snapshot);
    try {
     using (SqlCommand cm = cn.CreateCommand()) {
      cm.Transaction = trans;
      cm.CommandText = string.Format("Select id, extension from {0}", Settings.Current.FormatTableName(tableName));
      using (SqlDataReader reader = cm.ExecuteReader()) {
       while (reader.Read()) {
        // These direct casts require a non-null int id and a non-null string extension. A NULL
        // extension throws here.
        list.Add(new BannedExtension((int)reader["id"], (string)reader["extension"]));
       }
      }
     }
     trans.Commit();
    } catch {
     trans.Rollback();
     throw;
    }
   }
   return list;
  }
  #endregion

  public override string ToString() {
   return _extension.ToString();
  }

  public override int GetHashCode() {
   // This is based on the extension text, so two objects holding the same extension hash alike.
   // Equals is not overridden to match.
   return this.ToString().GetHashCode();
  }
 }
}
