/*
 * Declares the core settings and their categories as descriptor arrays handed out through
 * ISettingsProvider. Each setting pairs a Guid key, a display name, a string default and the
 * editor type used to change it. Each setting names its category by a Guid parsed from one of the
 * string constants here. SettingsDescriptor and SettingsCategoryDescriptor are immutable value
 * types that sort by Name. Both arrays are rebuilt on every call, so callers get fresh copies and
 * the install-date default reflects the moment of the call.
 */
using System;
using System.Drawing;
using System.Data.Common;
using RalbeTo.Core;
using RalbeTo;

namespace RalbeTo.Core.Settings {
    internal class CoreSettingsProvider : ISettingsProvider {
        /// <summary>
        /// Category ids are kept as strings so they can be constants. Every use in this file parses
        /// them with new Guid, which yields equal Guid values each time.
        /// </summary>
        public const string GeneralSettingsCategoryKey = "455f0036-4609-4f3c-9489-df4b8df6a565";
        public const string CachingSettingsCategoryKey = "b20994b3-55e7-4ae2-9547-2965020735c7";
        public const string EmailSettingsCategoryKey = "4733d646-b5d5-4dfb-9d74-6aacc83c8050";
        public const string AttachmentSettingsCategoryKey = "ed2bf99c-168b-4471-be20-551976af066f";
        public const string LicenseSettingsCategoryKey = "680bb50e-a0ef-4908-92b8-a273d12963c5";
        /// <summary>
        /// NoCategory is not among the categories returned by GetSettingsCategoryDescriptors; only
        /// the install-date setting uses it.
        /// </summary>
        public const string NoCategory = "64c28edd-03ec-400d-ad74-4d98c6f9a7a0";

        /// <summary>
        /// Setting keys identify each setting; each key below is passed as the id of exactly one
        /// descriptor in GetSettingsDescriptors.
        /// </summary>
        public static Guid InstallDateKey = new Guid("54d991d2-5f5c-452d-83ef-335cf5af49c0");
        public static Guid LicenseKey = new Guid("ec87d5c2-11e5-4bf5-b15a-0db4fc540e73");
        public static Guid SecureRandomPasswordsKey = new Guid("805cd82a-d449-497c-8b33-36c19c2e30dd");
        public static Guid CacheFactorKey = new Guid("dab4db5c-ff53-4ffe-8607-6a777c4eb8ea");
        public static Guid DefaultPageSize = new Guid("29ec8ed3-b6bd-477b-87e1-ee2d246d584a");
        public static Guid JpegQualityKey = new Guid("b7ba5073-ffe5-407f-a873-89c0167e4f17");
        public static Guid RecordExceptionsKey = new Guid("b70c3899-dab2-4fa8-9256-1e78d130114f");
        public static Guid BannedIPCacheFactorKey = new Guid("ed125f2d-5fc6-44b2-a281-49d0017aad44");
        public static Guid SessionLengthKey = new Guid("f469c97c-4c5b-4b88-9e5c-1f46a808e76c");

        public static Guid SmtpServerKey = new Guid("3cabb43b-1e58-4d29-8aae-166da1e937a4");
        public static Guid MaxEmailAttemptsKey = new Guid("a8fce782-7ab6-4122-9a7a-105414d76c2e");
        public static Guid EmailCycleKey = new Guid("52787eb5-8bed-4870-be1b-ac52ea90eb69");
        public static Guid EmailsPerCycleKey = new Guid ("c5c33028-3516-4e3f-bd9e-05192edfb82d");

        public static Guid MaxAttachmentSizeKey = new Guid("54dc3dd6-f4cf-4c9e-8ba9-952f2b3a8e6b");
        public static Guid AttachmentRemovalCycleKey = new Guid("7b3d3766-2ee6-43af-90a2-3a2d8dd93ffb");
        public static Guid KeepUnlinkedAttachmentsKey = new Guid("6b3f73eb-8b68-4c45-be4c-7cd4e89595e2");

        /// <summary>
        /// Returns 16 descriptors, one per key above, in a fixed order that is not alphabetical;
        /// SettingsDescriptor implements IComparable by Name, so callers can sort them. Defaults
        /// are strings whatever the setting's type, e.g. "60" for the session length and "true" for
        /// the boolean flags, so parsing is left to the editor type and to whoever reads the value.
        /// </summary>
        public SettingsDescriptor[] GetSettingsDescriptors() {
            // The first entry has an empty name, a null editor type and the NoCategory id. Its
            // default is the current UTC time in ticks as text, taken when this method runs, so
            // two calls give different defaults.
            return new SettingsDescriptor[] { 
                new SettingsDescriptor(InstallDateKey, String.Empty, String.Empty, DateTime.UtcNow.Ticks.ToString (), null, new Guid (NoCategory)),
                new SettingsDescriptor(SecureRandomPasswordsKey, "Secure Random Passwords", String.Empty, "true", typeof(RalbeTo.UI.SettingsUI.BooleanEditor), new Guid (GeneralSettingsCategoryKey)),
                new SettingsDescriptor(CacheFactorKey, "Seconds per Unit", String.Empty, "60", typeof(RalbeTo.UI.SettingsUI.PostiveIntegerEditor), new Guid (CachingSettingsCategoryKey)),
                new SettingsDescriptor(DefaultPageSize, "Default Page Size", String.Empty, "15", typeof(RalbeTo.UI.SettingsUI.PostiveIntegerEditor), new Guid (GeneralSettingsCategoryKey)),
                new SettingsDescriptor(JpegQualityKey, "Jpeg Quality", String.Empty, "85", typeof(RalbeTo.UI.SettingsUI.Postive100IntegerEditor), new Guid (GeneralSettingsCategoryKey)),
                new SettingsDescriptor(RecordExceptionsKey, "Record Exceptions", String.Empty, "true", typeof(RalbeTo.UI.SettingsUI.BooleanEditor), new Guid (GeneralSettingsCategoryKey)),
                new SettingsDescriptor(BannedIPCacheFactorKey, "Banned IP Units", String.Empty, "5", typeof(RalbeTo.UI.SettingsUI.PostiveIntegerEditor), new Guid (CachingSettingsCategoryKey)),
                new SettingsDescriptor(SessionLengthKey, "Session Length in Minutes", String.Empty, "60", typeof(RalbeTo.UI.SettingsUI.PostiveIntegerEditor), new Guid (GeneralSettingsCategoryKey)),
                new SettingsDescriptor(SmtpServerKey, "SMTP Server", String.Empty, "", typeof(RalbeTo.UI.SettingsUI.TextEditor), new Guid (EmailSettingsCategoryKey)),
                new SettingsDescriptor(MaxEmailAttemptsKey, "Maximum Attempts To Send Email", String.Empty, "5", typeof(RalbeTo.UI.SettingsUI.PostiveIntegerEditor), new Guid (EmailSettingsCategoryKey)),
                new SettingsDescriptor(EmailCycleKey, "Email Cycle Length in Seconds", String.Empty, "60", typeof(RalbeTo.UI.SettingsUI.PostiveIntegerEditor), new Guid (EmailSettingsCategoryKey)),
                new SettingsDescriptor(EmailsPerCycleKey, "Number of Emails to Send Per Cycle", String.Empty, "25", typeof(RalbeTo.UI.SettingsUI.PostiveIntegerEditor), new Guid (EmailSettingsCategoryKey)),
                new SettingsDescriptor(MaxAttachmentSizeKey, "Maximum Attachment Size in Bytes", String.Empty, "0", typeof(RalbeTo.UI.SettingsUI.PostiveIntegerEditor), new Guid (AttachmentSettingsCategoryKey)),
                new SettingsDescriptor(AttachmentRemovalCycleKey, "Abandoned Attachments Cycle Length in Minutes", String.Empty, "20", typeof(RalbeTo.UI.SettingsUI.PostiveIntegerEditor), new Guid (AttachmentSettingsCategoryKey)),
                new SettingsDescriptor(KeepUnlinkedAttachmentsKey, "Time to Keep Unlinked Attachments in Minutes", String.Empty, "45", typeof(RalbeTo.UI.SettingsUI.PostiveIntegerEditor), new Guid (AttachmentSettingsCategoryKey)),
                new SettingsDescriptor(LicenseKey, "License Key", String.Empty, "", typeof (RalbeTo.UI.SettingsUI.LicenseKeyEditor), new Guid (LicenseSettingsCategoryKey))
            };
        }

        /// <summary>
        /// Returns the five categories that the settings above refer to. Each is built from the
        /// same string constant as its settings, so their Guids compare equal.
        /// </summary>
        public SettingsCategoryDescriptor[] GetSettingsCategoryDescriptors() {
            return new SettingsCategoryDescriptor[] { 
                new SettingsCategoryDescriptor(new Guid(GeneralSettingsCategoryKey), "General Settings", String.Empty),
                new SettingsCategoryDescriptor (new Guid (CachingSettingsCategoryKey), "Caching Settings", String.Empty),
                new SettingsCategoryDescriptor (new Guid (EmailSettingsCategoryKey), "Email Settings", String.Empty),
                new SettingsCategoryDescriptor (new Guid (AttachmentSettingsCategoryKey), "Attachment Settings", String.Empty),
                new SettingsCategoryDescriptor (new Guid (LicenseSettingsCategoryKey), "License Settings", String.Empty)
            };
        }
    }

    /// <summary>
    /// Immutable description of one setting: the fields are set only by the constructor and exposed
    /// through read-only properties. A default(SettingsDescriptor) has empty Guids, null strings
    /// and a null editor type.
    /// </summary>
    internal struct SettingsDescriptor : IComparable {
        Guid _id;
        Guid _categoryID;
        string _name;
        string _description;
        string _defaultValue;
        Type _editorType;

        public SettingsDescriptor(Guid id, string name, string description, string defaultValue, Type editorType, Guid categoryID) {
            _id = id;
            _categoryID = categoryID;
            _name = name;
            _description = description;
            _defaultValue = defaultValue;
            _editorType = editorType;
        }

        public Guid ID {
            get { return _id; }
        }

        public Guid CategoryID {
            get { return _categoryID; }
        }

        public string Name {
            get { return _name; }
        }

        public string Description {
            get { return _description; }
        }

        public string DefaultValue {
            get { return _defaultValue; }
        }

        public Type EditorType {
            get { return _editorType; }
        }

        /// <summary>
        /// Orders by Name with String.CompareTo, which is culture-sensitive; e.g. the install-date
        /// entry's empty name sorts before "Banned IP Units". Anything but a SettingsDescriptor
        /// throws InvalidCastException, null throws NullReferenceException on unboxing, and so does
        /// a default instance whose Name is null.
        /// </summary>
        public int CompareTo(object obj) {
            return this.Name.CompareTo(((SettingsDescriptor)obj).Name);
        }
    }

    /// <summary>
    /// Same shape as SettingsDescriptor, for a category: an id, a name and a description, all fixed
    /// at construction.
    /// </summary>
    internal struct SettingsCategoryDescriptor : IComparable {
        Guid _id;
        string _name;
        string _description;

        public SettingsCategoryDescriptor(Guid id, string name, string description) {
            _id = id;
            _name = name;
            _description = description;
        }

        public Guid ID {
            get { return _id; }
        }

        public string Name {
            get { return _name; }
        }

        public string Description {
            get { return _description; }
        }

        /// <summary>
        /// Sorts categories by Name under the same casting rules as SettingsDescriptor.CompareTo:
        /// only another SettingsCategoryDescriptor is accepted.
        /// </summary>
        public int CompareTo(object obj) {
            return this.Name.CompareTo(((SettingsCategoryDescriptor)obj).Name);
        }
    }
}
