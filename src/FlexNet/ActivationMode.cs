/*
 * Chooses client-mode or server-mode trusted storage for activation transactions. With no explicit
 * values, Application is 0 and Server is 1.
 */
using System.ComponentModel;

namespace BrimerelFisher.Licensing.FlexNet
{
	public enum ActivationMode
	{
		[Description("Enables activation transactions with client mode trusted storage. Use this mode when creating a handle for an application activation utility.")]
		Application,

		[Description("Enables activation transactions with server mode trusted storage. Use this mode when creating a handle for a server activation utility.")]
		Server
	} // enum
}
