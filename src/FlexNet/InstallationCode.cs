/*
 * Result codes of installing, upgrading or removing the activation service and its driver, each
 * with Description text and the matching native constant name in a trailing comment. By their
 * descriptions, the 2000s report a finished or acceptable outcome, while 1001 to 1010 and 1100
 * report something that blocked the operation or still needs doing, such as a reboot. Every value
 * is explicit, so the order in which members are declared affects no number.
 */
using System.ComponentModel;

namespace BrimerelFisher.Licensing.FlexNet
{
	public enum InstallationCode
	{
		/// <summary>
		/// 0 is the enum default, so a field never assigned reads as NoExtendedInfo rather than as
		/// an error.
		/// </summary>
		[Description("There is no additional information about the Activation Service installation.")]
		NoExtendedInfo = 0, // FLEX_SUCCESS

		[Description("The installed driver was older than the new driver so it was upgraded.")]
		Upgraded = 2001, // FLEX_UPGRADED

		[Description("The new driver is the same as or older than the installed driver so no upgrade is required.")]
		NoUpgradeRequired = 2002, // FLEX_NO_UPGRADE_REQUIRED

		[Description("There was not a driver on the system so the new one was installed.")]
		Installed = 2003, // FLEX_INSTALLED

		[Description("The installed driver has been successfully removed from the system.")]
		Uninstalled = 2004, // FLEX_UNINSTALLED

		/// <summary>
		/// 2005 is skipped before this member, so a cast of 2005 gives an unnamed value.
		/// </summary>
		[Description("A driver or service is in use and cannot be updated until a reboot, but an acceptable version is installed.")]
		AcceptableVersionInstalled = 2006, // FLEX_ACCEPTABLE_VERSION_INSTALLED

		[Description("No more licenses exists, so the directory structure has been removed.")]
		LicenseUninstalled = 2007, // FLEX_LICENSE_UNINSTALLED

		/// <summary>
		/// The list returns to the 1000s here. Because each value is written out, moving lines
		/// around is harmless as long as the numbers stay the same.
		/// </summary>
		[Description("The system requires a reboot to complete the operation.")]
		RebootRequired = 1001, // FLEX_REBOOT_REQUIRED

		[Description("The driver is in use install/uninstall will fail, try shutting down all other apps then try again. Otherwise reboot if it failed this way a second time.")]
		DriverInUse = 1002, // FLEX_DRIVER_IN_USE

		[Description("Failed to copy new driver to system, may not be at source, or cannot copy to destination folder.")]
		CannotCopyDriver = 1003, // FLEX_CANNOT_COPY_DRIVER

		[Description("Unable to delete the driver from disk, might have a share violation or have no access rights.")]
		CannotDeleteDriver = 1004, // FLEX_CANNOT_DELETE_DRIVER

		[Description("Failed to start a service/driver that is required.")]
		CannotStart = 1005, // FLEX_CANNOT_START

		[Description("Could not stop the current service, either for an upgrade or uninstall. It may be in use, try shutting down all other apps and then try again.  Otherwise reboot if it failed this way a second time.")]
		CannotStop = 1006, // FLEX_CANNOT_STOP

		[Description("Access has been denied to a resource, either a service or a file, or the registry. Administrator privilege is required to resolve this problem.")]
		AccessDenied = 1007, // FLEX_ACCESS_DENIED

		[Description("The path for the source or destination is invalid (ex: too long or not set).")]
		InvalidPath = 1008, // FLEX_INVALID_PATH

		[Description("The service is disabled and we are unable to restart it. Could be in use. A reboot may resolve this.")]
		ServiceDisabled = 1009, // FLEX_SERVICE_DISABLED

		[Description("The system is in a unrecoverable state left over from a previous uninstall, install, or upgrade.  To successfully run the command you must first reboot, then run it again.")]
		UnrecoverableState = 1010, // FLEX_UNRECOVERABLE_STATE

		/// <summary>
		/// 1100 stands apart from the 1001 to 1010 run, so a check on that run alone would miss it.
		/// </summary>
		[Description("The current OS is not supported.")]
		UnsupportedOs = 1100, // FLEX_UNSUPPORTED_OS
	} // enum
}
