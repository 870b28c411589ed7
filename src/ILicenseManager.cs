using System;

namespace BrimerelFisher.Licensing
{
	/// <summary>
	/// Disposable, so callers own the instance and must dispose it when they are done.
	/// </summary>
	public interface ILicenseManager : IDisposable
	{
		/// <summary>
		/// Raised with progress from long-running requests.
		/// </summary>
		event EventHandler<StatusCallbackEventArgs> StatusUpdate;
		/// <summary>
		/// Gets the version of the platform agent library.
		/// </summary>
		String Version { get; }
		/// <summary>
		/// Gets a value indicating whether this is a virtual machine.
		/// </summary>
		Boolean IsVirtualMachine { get; }
		/// <summary>
		/// Gets all product licenses.
		/// </summary>
		/// <param name="includeInvalid">if set to <c>true</c> invalid licenses will be included.</param>
		/// <returns>An array of <see cref="ProductLicense"/>.</returns>
		ProductLicense[] GetAllProductLicenses(Boolean includeInvalid);

		/// <summary>
		/// Gets product license(s) for the specified product id.
		/// </summary>
		/// <param name="productId">The product id.</param>
		/// <param name="includeInvalid">if set to <c>true</c> invalid licenses will be included.</param>
		/// <returns>An array of <see cref="ProductLicense"/>.</returns>
		ProductLicense[] GetProductLicenses(String productId, Boolean includeInvalid);

		/// <summary>
		/// Gets the best valid license for the specified product.
		/// Type order: permanent > temporary > trial. Oldest of each type returned, if more than one.
		/// </summary>
		/// <param name="productId">The product id.</param>
		/// <returns>A <see cref="ProductLicense"/>.</returns>
		ProductLicense GetProductLicense(String productId);

		/// <summary>
		/// Gets the best valid license for the specified product.
		/// Type order: temporary > permanent > trial. Longest duration returned if temporary or Oldest of each type returned, if more than one.
		/// </summary>
		/// <param name="productId">The product id.</param>
		/// <returns>A <see cref="ProductLicense"/>.</returns>
		ProductLicense GetTemporaryOrPermanentLicense(String productId);

		/// <summary>
		/// Activates the online.
		/// </summary>
		/// <param name="productId">The product id.</param>
		/// <param name="activationCode">The activation code.</param>
		/// <returns>The activated <see cref="ProductLicense"/>.</returns>
		ProductLicense ActivateOnline(String productId, String activationCode);

		/// <summary>
		/// Activates the online.
		/// </summary>
		/// <param name="productId">The product id.</param>
		/// <param name="activationCode">The activation code.</param>
		/// <param name="name">The name of the user performing the activation/</param>
		/// <param name="email">The email of the user performing the activation</param>
		/// <param name="company">The company of the user performing the activation.</param>
		/// <returns>The activated <see cref="ProductLicense"/>.</returns>
		ProductLicense ActivateOnline(String productId, String activationCode, String name, String email, String company);

		/// <summary>
		/// Generates the activation request.
		/// </summary>
		/// <param name="productId">The product id.</param>
		/// <param name="activationCode">The activation code.</param>
		/// <returns>The activation request XML.</returns>
		String GenerateActivationRequest(String productId, String activationCode);

		/// <summary>
		/// Generates the activation request.
		/// </summary>
		/// <param name="productId">The product id.</param>
		/// <param name="activationCode">The activation code.</param>
		/// <param name="name">The name of the user performing the activation/</param>
		/// <param name="email">The email of the user performing the activation</param>
		/// <param name="company">The company of the user performing the activation.</param>
		/// <returns>The activation request XML.</returns>
		String GenerateActivationRequest(String productId, String activationCode, String name, String email, String company);

		/// <summary>
		/// Processes the activation response.
		/// </summary>
		/// <param name="responseXml">The response XML.</param>
		void ProcessActivationResponse(String responseXml);

		/// <summary>
		/// Repairs the specified product online.
		/// </summary>
		/// <param name="productLicense">The product license.</param>
		void RepairOnline(ProductLicense productLicense);

		/// <summary>
		/// Generates the repair request.
		/// </summary>
		/// <param name="productLicense">The product license.</param>
		/// <returns>The repair request XML.</returns>
		String GenerateRepairRequest(ProductLicense productLicense);

		/// <summary>
		/// Processes the repair response.
		/// </summary>
		/// <param name="response">The response XML.</param>
		void ProcessRepairResponse(String response);

		/// <summary>
		/// Returns the specified product online.
		/// </summary>
		/// <param name="productLicense">The product license.</param>
		void ReturnOnline(ProductLicense productLicense);

		/// <summary>
		/// Generates the return request.
		/// </summary>
		/// <param name="productLicense">The product license.</param>
		/// <returns>The return request XML.</returns>
		String GenerateReturnRequest(ProductLicense productLicense);

		/// <summary>
		/// Processes the return response.
		/// </summary>
		/// <param name="responseXml">The response XML</param>
		void ProcessReturnResponse(String responseXml);

		/// <summary>
		/// Cancels the return request.
		/// </summary>
		/// <param name="productLicense">The product license.</param>
		void CancelReturnRequest(ProductLicense productLicense);

		/// <summary>
		/// Renews the trial license
		/// </summary>
		/// <param name="asrXml">The ASR XML.</param>
		void ActivateTrialLicense(String asrXml);

		/// <summary>
		/// Deletes the license
		/// </summary>
		/// <param name="product">The ProductLicense.</param>
		void DeleteLicense(ProductLicense product);

		/// <summary>
		/// whether internet connection is available.
		/// </summary>
		/// <returns></returns>
		Boolean IsInternetAvailable();

		/// <summary>
		/// Repairs the local trusted storage.
		/// </summary>
		void RepairTrustedStorage();
	}
}
