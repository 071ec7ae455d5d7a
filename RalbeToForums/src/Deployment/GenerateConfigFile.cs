/*
 * Runs as a setup installer that writes the site's web.config and then opens the installed site.
 * Install reads an embedded config template and replaces its virtual-directory placeholder with
 * the last folder name of TARGETDIR. It writes the result as web.config into TARGETDIR and stores
 * that folder name in the saved state under SD_DIRNAME. OnCommitted, which runs after Install,
 * reads SD_DIRNAME back to build a localhost URL for index.aspx and opens it.
 */
using System;
using System.IO;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Configuration.Install;

namespace RalbeTo.Forums.Deployment
{
	[RunInstaller(true)]
	public class GenerateConfigFile : System.Configuration.Install.Installer
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		#region Constructor/Destructor

		public GenerateConfigFile()
		{
			//This call is required by the Designer.
			InitializeComponent();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if (disposing)
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#endregion

		protected override void OnCommitted(IDictionary savedState)
		{
			string url = String.Format("http://localhost/{0}/index.aspx", savedState["SD_DIRNAME"]);
			try
			{
				// Any failure to launch the browser is swallowed, so a commit never fails because
				// of it.
				Process.Start(url);
			}
			catch{}
			base.OnCommitted(savedState);
		}

		public override void Install(IDictionary stateSaver)
		{
			Stream stm = this.GetType().Assembly.GetManifestResourceStream("RalbeTo.Forums.EmbedWeb.config");

			StreamReader reader = new StreamReader(stm);
			string contents = reader.ReadToEnd();
			reader.Close();
            
			string dirName = GetDirName();
			stateSaver["SD_DIRNAME"] = dirName;
			// Every occurrence of the placeholder in the template is replaced, not just the first.
			contents = contents.Replace("[--VirtualDirectory--]", dirName);
            
			StreamWriter writer = File.CreateText(	Path.Combine(base.Context.Parameters["TARGETDIR"], "web.config"));
			writer.Write(contents);
			writer.Close();

			base.Install (stateSaver);
		}

		/// <summary>
		/// Example: "C:\inetpub\wwwroot\Forums\" loses its trailing separator, and the text after
		/// the last separator gives "Forums". A lone "\" is kept as is because of the length check.
		/// A path with no separator is returned whole. Forward slashes are normalised first, so
		/// mixed separators still split correctly.
		/// </summary>
		private string GetDirName()
		{
			string tmpString = base.Context.Parameters["TARGETDIR"];
			if (tmpString.Length > 1 && (tmpString.EndsWith(Path.AltDirectorySeparatorChar.ToString()) || tmpString.EndsWith(Path.DirectorySeparatorChar.ToString())))
				tmpString = tmpString.Substring(0, tmpString.Length - 1);
            
			tmpString = tmpString.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
			int index = tmpString.LastIndexOf(Path.DirectorySeparatorChar);
			if (index != -1)
				tmpString = tmpString.Substring(index + 1);

			return tmpString;
		}

		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}
	}
}
