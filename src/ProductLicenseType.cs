/*
 * License categories. Unknown is 0, so an unset value reads as Unknown.
 */
namespace BrimerelFisher.Licensing
{
	public enum ProductLicenseType
	{
		Unknown,
		Trial,
		Temporary,
		Permanent,
		Disabled
	}
}
