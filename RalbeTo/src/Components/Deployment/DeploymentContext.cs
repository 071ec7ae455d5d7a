/*
 * Carries the connection string, table-name format, license key and the root and guest account
 * details as settable properties, for handing to DeploymentBase.Execute. Every value starts null
 * until a caller sets it, and the class itself checks nothing.
 */
namespace RalbeTo.Components.Deployment
{
	/// <summary>
	/// Summary description for DeploymentContext.
	/// </summary>
	public class DeploymentContext
	{
		string _dbConnection = null;
		string _dbTableFormat = null;
		
		string _licenseKey = null;

		string _rootUsername = null;
		string _rootPassword = null;
		string _rootEmail = null;
		string _guestUsername = null;

		public DeploymentContext()
		{ }

		public string DBConnection
		{
			get { return _dbConnection; }
			set { _dbConnection = value; }
		}
		
		public string DBTableFormat
		{
			get { return _dbTableFormat; }
			set { _dbTableFormat = value; }
		}

		public string LicenseKey
		{
			get { return _licenseKey; }
			set { _licenseKey = value; }
		}

		public string RootUsername
		{
			get { return _rootUsername; }
			set { _rootUsername = value; }
		}

		public string RootPassword
		{
			get { return _rootPassword; }
			set { _rootPassword = value; }
		}

		public string RootEmail
		{
			get { return _rootEmail; }
			set { _rootEmail = value; }
		}

		public string GuestUsername
		{
			get { return _guestUsername; }
			set { _guestUsername = value; }
		}
	}
}
