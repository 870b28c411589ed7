/*
 * Results of loading and initializing the activation library, each with Description text. The
 * members up to AlreadyLoaded take implicit values 0 through 7, so Success is 0 and is also the
 * enum default. The last two members jump to 20 and 21, which leaves 8 to 19 without names.
 */
using System.ComponentModel;

namespace BrimerelFisher.Licensing.FlexNet
{
	public enum InitReturnValue
	{
		[Description("Success")] Success,

		[Description("Activation library was not found at the path and name specified. This is likely to be because the path has been incorrectly specified either in the call to flxActCommonLibraryInit, in the preptool configuration file, or in the libpath environment variable.")]
		NotFound,

		[Description("Activation library could not be loaded. This may be because the file could not be opened, or is corrupted in some way.")]
		NotLoaded,

		[Description("The product has been installed on a platform that is not supported.")]
		PlatformNotSupported,

		[Description("Initialization of activation library failed.")]
		InitFailed,

		[Description("Unable to allocate resources.")]
		AllocationFailed,

		[Description("This build of the utility has not been processed using the preptool.")]
		PreptoolNotUsed,

		[Description("Activation library has already been loaded.")]
		AlreadyLoaded,

		/// <summary>
		/// The explicit 20 breaks the implicit run. A new member inserted above this line would
		/// take 8 and leave this value and the next one unchanged.
		/// </summary>
		[Description("The licensing service is not installed.")]
		ServiceNotInstalled = 20,

		[Description("Not enough rights to talk to service. Set service to start automatically to resolve this.")]
		InsufficientRights = 21
	}
}
