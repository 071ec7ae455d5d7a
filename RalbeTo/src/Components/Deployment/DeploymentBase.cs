namespace RalbeTo.Components.Deployment
{
	/// <summary>
	/// Summary description for DeploymentBase.
	/// </summary>
	public abstract class DeploymentBase
	{
		public DeploymentBase()
		{
		}

		/// <summary>
		/// Called with a context holding the setup values gathered for installation.
		/// </summary>
		public abstract void Execute(DeploymentContext context);
	}
}
