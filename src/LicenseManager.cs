/*
 * Implements license management on top of one shared FlexNet CommonLibrary: reading licenses from
 * trusted storage, online and offline activation, repair and return, trial activation, and
 * deletion. Most operations open a short-lived LicenseSpecification and locate the matching
 * product entry. They then build an activation, repair or return object around it, and either send
 * it to the server or produce a request string; using blocks dispose these objects. Online sends
 * first apply the communication options through SetCommDetails and route native status changes to
 * the StatusUpdate event via OnStatusCallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrimerelFisher.Licensing.FlexNet;
using BrimerelFisher.Licensing.Properties;

// ReSharper disable once CheckNamespace

namespace BrimerelFisher.Licensing
{
    internal class LicenseManager : DisposableObject, ILicenseManager
    {
        /// <summary>
        /// Read by SetCommDetails before each online send, so later changes to this object's
        /// properties affect the requests that follow.
        /// </summary>
        private readonly LicenseServerCommunicationOptions _communicationOptions;

        private readonly FlexNet.CommonLibrary _commonLibrary;

        private readonly ILoggerFacade _logger;

        /// <summary>
        /// Raised from OnStatusCallback during online sends. A handler can stop the request by
        /// setting Cancel on the event arguments.
        /// </summary>
        public event EventHandler<StatusCallbackEventArgs> StatusUpdate;

        /// <summary>
        /// Loads the four interop modules once, during type initialization, before any instance
        /// constructor calls into native code.
        /// </summary>
        static LicenseManager()
        {
            InteropAssemblyLoader.Load(InteropModuleNames.InstallerModuleName, true);
            InteropAssemblyLoader.Load(InteropModuleNames.FnpCommsSoapModuleName, true);
            InteropAssemblyLoader.Load(InteropModuleNames.ActivationModuleName, true);
            InteropAssemblyLoader.Load(InteropModuleNames.ActivationLibFnpModuleName, true);
        }

        /// <summary>
        /// Later steps use earlier results: the virtual-machine query needs the CommonLibrary
        /// created just before it, and the Feature handle is initialized before the job is created
        /// and the attribute set. Any failure, including one from the service install, is rethrown
        /// as LicenseManagerException with the original as the inner exception.
        /// </summary>
        public LicenseManager(LicenseServerCommunicationOptions communicationOptions = null, ILoggerFacade logger = null)
        {
            try
            {
                // A null argument gets the defaults, so SetCommDetails always has an options
                // object to read.
                _communicationOptions = communicationOptions ?? new LicenseServerCommunicationOptions();

                _logger = logger;

                BrimerelActivationService.Install(logger);

                _commonLibrary = new FlexNet.CommonLibrary(logger, ActivationMode.Application);

                Version = FlexNet.Feature.GetVersion();

                IsVirtualMachine = FlexNet.VirtualizationLibrary.GetVirtualMachineStatus(_commonLibrary);

                FlexNet.Feature.InitializeHandle();

                FlexNet.Feature.CreateJob();

                FlexNet.Feature.SetAttribute();

                if (_logger != null)
                {
                    _logger.LogDebug("Created License Management Service. (Version={0})", Version);
                }
            }
            catch (Exception e)
            {
                throw new LicenseManagerException("Initialization of License Management Service failed.", e);
            }
        }

        public string Version { get; private set; }

        public bool IsVirtualMachine { get; private set; }

        /// <summary>
        /// Only the explicit Dispose path releases the library; the finalizer path returns without
        /// touching managed objects. The null check covers a library that was never created.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }

            if (_commonLibrary != null)
            {
                _commonLibrary.Dispose();
            }
        }

        public ProductLicense[] GetAllProductLicenses(bool includeInvalid)
        {
            // ToArray drains the lazy sequence, so the LicenseSpecification opened inside it is
            // disposed before the array is returned.
            return GetProductLicensesInternal(null, includeInvalid).ToArray();
        }

        public ProductLicense[] GetProductLicenses(string productId, bool includeInvalid)
        {
            // A null or empty productId returns every entry, just as GetAllProductLicenses does.
            return GetProductLicensesInternal(productId, includeInvalid).ToArray();
        }

        /// <summary>
        /// Reads only valid entries. Among the matches, the one with the highest LicenseType enum
        /// value wins, and null is returned when nothing matches. Ordering consumes the whole
        /// sequence, so the inner specification is closed before this method returns.
        /// </summary>
        public ProductLicense GetProductLicense(string productId)
        {
            IEnumerable<ProductLicense> productLicenses = GetProductLicensesInternal(productId, false);
            ProductLicense productLicense =
                productLicenses.OrderByDescending(pl => pl.LicenseType).FirstOrDefault();
            return productLicense;
        }

        /// <summary>
        /// Two failures give different messages: no valid license at all, or a best license whose
        /// type is neither Permanent nor Temporary.
        /// </summary>
        public ProductLicense GetTemporaryOrPermanentLicense(string productId)
        {
            ProductLicense productLicense = GetProductLicense(productId);

            if (productLicense == null)
            {
                throw new LicenseManagerException(
                    string.Format(Resources.ValidLicenseNotFoundErrorMessage, productId));
            }

            if (productLicense.LicenseType != ProductLicenseType.Permanent &&
                productLicense.LicenseType != ProductLicenseType.Temporary)
            {
                throw new LicenseManagerException(string.Format(Resources.LicenseNotValidErrorMessage, productId));
            }

            return productLicense;
        }


        /// <summary>
        /// Trusted storage is repaired before the activation is built, and communication details
        /// are applied just before sending. PerformWithStatusCallback runs the send while
        /// forwarding status changes to OnStatusCallback, so StatusUpdate subscribers can cancel
        /// it. The returned specification is wrapped in a ProductLicense before the activation is
        /// disposed.
        /// </summary>
        public ProductLicense ActivateOnline(string productId, string activationCode)
        {
            _commonLibrary.RepairLocalTrustedStorage();

            ProductLicenseSpecification plSpec;
            using (ApplicationActivation activation = CreateApplicationActivation(activationCode, productId))
            {
                SetCommDetails();

                plSpec = _commonLibrary.PerformWithStatusCallback(() => activation.SendActivationRequest(), OnStatusCallback);

                return new ProductLicense(plSpec);
            }
        }

        /// <summary>
        /// Follows the same path as the two-argument overload.
        /// </summary>
        public ProductLicense ActivateOnline(string productId, string activationCode, string name, string email,
            string company)
        {
            _commonLibrary.RepairLocalTrustedStorage();

            ProductLicenseSpecification plSpec;
            using (ApplicationActivation activation = CreateApplicationActivation(activationCode, productId))
            {
                SetCommDetails();

                plSpec = _commonLibrary.PerformWithStatusCallback(() => activation.SendActivationRequest(), OnStatusCallback);

                return new ProductLicense(plSpec);
            }
        }

        /// <summary>
        /// Builds the request string locally, with no server contact and no status callback.
        /// </summary>
        public string GenerateActivationRequest(string productId, string activationCode)
        {
            using (ApplicationActivation activation = CreateApplicationActivation(activationCode, null))
            {
                return activation.CreateRequest();
            }
        }

        public string GenerateActivationRequest(string productId, string activationCode, string name, string email,
            string company)
        {
            using (ApplicationActivation activation = CreateApplicationActivation(activationCode))
            {
                return activation.CreateRequest();
            }
        }

        /// <summary>
        /// Unlike the repair and return response handlers, this one repairs trusted storage before
        /// processing.
        /// </summary>
        public void ProcessActivationResponse(string responseXml)
        {
            _commonLibrary.RepairLocalTrustedStorage();

            var activation = new ApplicationActivation(_commonLibrary);
            activation.ProcessResponse(responseXml);
        }

        /// <summary>
        /// The specification stays open while the repair is sent, because the matched product entry
        /// was read from it. Both are disposed, the repair first, when the blocks close.
        /// </summary>
        public void RepairOnline(ProductLicense productLicense)
        {
            using (var licSpec = new LicenseSpecification(_commonLibrary))
            {
                using (ActivationRepair activation = CreateActivationRepair(licSpec, productLicense))
                {
                    SetCommDetails();

                    _commonLibrary.PerformWithStatusCallback(activation.SendActivationRepair, OnStatusCallback);
                }
            }
        }

        public string GenerateRepairRequest(ProductLicense productLicense)
        {
            using (var licSpec = new LicenseSpecification(_commonLibrary))
            {
                using (ActivationRepair activation = CreateActivationRepair(licSpec, productLicense))
                {
                    return activation.CreateRequest();
                }
            }
        }

        public void ProcessRepairResponse(string response)
        {
            var repair = new ActivationRepair(_commonLibrary);
            repair.ProcessResponse(response);
        }

        /// <summary>
        /// Same shape as RepairOnline, except the return object may also carry the fulfillment id
        /// (see CreateActivationReturn).
        /// </summary>
        public void ReturnOnline(ProductLicense productLicense)
        {
            using (var licSpec = new LicenseSpecification(_commonLibrary))
            {
                using (ActivationReturn activation = CreateActivationReturn(licSpec, productLicense))
                {
                    SetCommDetails();

                    _commonLibrary.PerformWithStatusCallback(activation.SendActivationReturn, OnStatusCallback);
                }
            }
        }

        public string GenerateReturnRequest(ProductLicense productLicense)
        {
            using (var licSpec = new LicenseSpecification(_commonLibrary))
            {
                using (ActivationReturn activation = CreateActivationReturn(licSpec, productLicense))
                {
                    return activation.CreateRequest();
                }
            }
        }

        /// <summary>
        /// Only a license already in the Disabled state can have its return cancelled, so every
        /// other type is rejected before trusted storage is read. The matched entry is set on a
        /// fresh return object, which is then disposed without being sent.
        /// </summary>
        public void CancelReturnRequest(ProductLicense productLicense)
        {
            if (productLicense == null)
            {
                throw new ArgumentNullException("productLicense");
            }

            if (productLicense.LicenseType != ProductLicenseType.Disabled)
            {
                throw new LicenseManagerException("A return can only be cancelled on a disabled license.");
            }

            using (var licSpec = new LicenseSpecification(_commonLibrary))
            {
                ProductLicenseSpecification plSpec = FindMatchingProductLicenseSpecification(licSpec, productLicense);

                using (var activation = new ActivationReturn(licSpec.CommonLibrary))
                {
                    activation.SetProductLicenseSpecification(plSpec);
                }
            }
        }

        public void ProcessReturnResponse(string responseXml)
        {
            var activation = new ActivationReturn(_commonLibrary);
            activation.ProcessResponse(responseXml);
        }

        /// <summary>
        /// Validates the argument first, then repairs storage. The trial buffer is added against
        /// the handle of a freshly populated specification, which is closed along with the trial
        /// object afterwards.
        /// </summary>
        public void ActivateTrialLicense(string asrXml)
        {
            Requires.NotNullOrEmpty(asrXml, "asrXml");

            _commonLibrary.RepairLocalTrustedStorage();

            using (var trialLicensing = new TrialLicensing(_commonLibrary))
            {
                using (var licSpec = new LicenseSpecification(_commonLibrary))
                {
                    trialLicensing.AddASRFromBuffer(licSpec.Handle, asrXml);
                }
            }
        }

        /// <summary>
        /// Matching here uses only product id and fulfillment id, with invalid entries included, so
        /// an expired or disabled license can still be removed. Storage is repaired after the
        /// delete.
        /// </summary>
        public void DeleteLicense(ProductLicense productLicense)
        {
            Requires.NotNull(productLicense, "productLicense");

            using (var licSpec = new LicenseSpecification(_commonLibrary))
            {
                ProductLicenseSpecification plSpec = licSpec.GetProductLicenseSpecifications(true)
                    .FirstOrDefault(
                        ls =>
                            ls.GetProductId() == productLicense.ProductId &&
                            ls.GetFulfillmentId() == productLicense.FulfillmentId);

                if (plSpec == null)
                {
                    throw new LicenseManagerException("Could not find license in trusted storage.");
                }

                licSpec.DeleteProductLicenseSpecification(plSpec);
                _commonLibrary.RepairLocalTrustedStorage();
            }
        }

        public bool IsInternetAvailable()
        {
            return InternetUtilities.IsConnected();
        }

        public void RepairTrustedStorage()
        {
            _commonLibrary.RepairLocalTrustedStorage();
        }

        #region Private Members

        /// <summary>
        /// Matches on fulfillment type, product id and fulfillment id using case-sensitive ordinal
        /// string equality, over valid and invalid entries alike; the first match wins. With
        /// throwExceptionIfNotFound false, a missing match returns null instead of throwing.
        /// </summary>
        private static ProductLicenseSpecification FindMatchingProductLicenseSpecification(LicenseSpecification licenseSpecification,
            ProductLicense productLicense, bool throwExceptionIfNotFound = true)
        {
            Requires.NotNull(licenseSpecification, "licenseSpecification");
            Requires.NotNull(productLicense, "productLicense");

            ProductLicenseSpecification plSpec =
                licenseSpecification.GetProductLicenseSpecifications(true)
                    .FirstOrDefault(
                        ls =>
                            ls.GetFulfillmentType() == productLicense.FulfillmentType &&
                            ls.GetProductId() == productLicense.ProductId &&
                            ls.GetFulfillmentId() == productLicense.FulfillmentId);

            if (throwExceptionIfNotFound && plSpec == null)
            {
                // The license's ToString output follows a line break to identify which license had
                // no match.
                string message = "No matching product license specification found for license:\n" + productLicense;
                throw new ProductLicenseSpecificationNotFoundException(message);
            }

            return plSpec;
        }

        /// <summary>
        /// The fulfillment id is set only when fulfillment is not ShortCode and the id is
        /// non-empty. For example, a ShortCode license that has an id is still returned through its
        /// product entry alone. A matching entry is always required, because the lookup uses its
        /// throwing default.
        /// </summary>
        private static ActivationReturn CreateActivationReturn(LicenseSpecification licenseSpecification,
            ProductLicense productLicense)
        {
            Requires.NotNull(licenseSpecification, "licenseSpecification");
            Requires.NotNull(productLicense, "productLicense");

            var activation = new ActivationReturn(licenseSpecification.CommonLibrary);

            if (productLicense.FulfillmentType != FulfillmentType.ShortCode &&
                !string.IsNullOrEmpty(productLicense.FulfillmentId))
            {   
                activation.SetFulfillmentId(productLicense.FulfillmentId);
            }

            ProductLicenseSpecification plSpec = FindMatchingProductLicenseSpecification(licenseSpecification,
                productLicense);
            activation.SetProductLicenseSpecification(plSpec);

            return activation;
        }

        /// <summary>
        /// Unlike CreateActivationReturn, this looks up the entry before creating the repair
        /// object, so a missing match throws before any native object is made.
        /// </summary>
        private static ActivationRepair CreateActivationRepair(LicenseSpecification licenseSpecification,
            ProductLicense productLicense)
        {
            Requires.NotNull(licenseSpecification, "licenseSpecification");
            Requires.NotNull(productLicense, "productLicense");

            ProductLicenseSpecification plSpec = FindMatchingProductLicenseSpecification(licenseSpecification,
                productLicense);

            var activation = new ActivationRepair(licenseSpecification.CommonLibrary);
            activation.SetProductLicenseSpecification(plSpec);
            return activation;
        }

        /// <summary>
        /// This is an iterator: the specification is opened on the first MoveNext and disposed when
        /// enumeration ends or the enumerator is disposed. Each ProductLicense is therefore built
        /// while its native entry is still live. Without a productId, every loaded entry is yielded
        /// with no date check.
        /// </summary>
        private IEnumerable<ProductLicense> GetProductLicensesInternal(string productId, bool includeInvalid)
        {
            using (var licenseSpecification = new LicenseSpecification(_commonLibrary))
            {
                IEnumerable<ProductLicenseSpecification> productLicenseSpecifications =
                    licenseSpecification.GetProductLicenseSpecifications(includeInvalid);

                if (string.IsNullOrEmpty(productId))
                {
                    foreach (ProductLicenseSpecification productLicenseSpecification in productLicenseSpecifications)
                    {
                        yield return new ProductLicense(productLicenseSpecification);
                    }
                }
                else
                {
                    foreach (ProductLicenseSpecification productLicenseSpecification in productLicenseSpecifications)
                    {
                        string licenseProductId = productLicenseSpecification.GetProductId();
                        DateTime? expirationDate = productLicenseSpecification.GetExpirationDate();
                        // Product ids are compared ordinally and ignoring case here, unlike the
                        // exact match in FindMatchingProductLicenseSpecification. Entries with no
                        // product id are skipped.
                        if (licenseProductId != null && licenseProductId.Equals(productId,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            // This parses as (expirationDate >= DateTime.Now) == false, so an
                            // entry dated before now is skipped when invalid entries are not
                            // wanted; an entry with no expiration date is kept. For example, an
                            // entry that expired yesterday is dropped with includeInvalid false
                            // and yielded with true.
                            if (!includeInvalid && expirationDate.HasValue && expirationDate >= DateTime.Now == false)
                            {
                                continue;
                            }
                            yield return new ProductLicense(productLicenseSpecification);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The server address is always applied. Only the OperationsServer setting is passed
        /// through, along with a proxy when ProxyHost is non-empty. Any other configured type is
        /// sent as LicenseServer with no proxy.
        /// </summary>
        private void SetCommDetails()
        {
            _commonLibrary.SetActivationServer(_communicationOptions.ServerUri);

            if (_communicationOptions.CommunicationType == CommunicationType.OperationsServer)
            {
                _commonLibrary.SetCommunicationType(_communicationOptions.CommunicationType);

                if (!string.IsNullOrEmpty(_communicationOptions.ProxyHost))
                {
                    _commonLibrary.SetProxy(_communicationOptions.ProxyHost, _communicationOptions.ProxyPort,
                        _communicationOptions.ProxyUserName, _communicationOptions.ProxyPassword);
                }
            }
            else
            {
                _commonLibrary.SetCommunicationType(CommunicationType.LicenseServer);
            }
        }

        /// <summary>
        /// A null or empty productId leaves the product id unset on the activation.
        /// </summary>
        private ApplicationActivation CreateApplicationActivation(string activationId, string productId = null)
        {
            var activation = new ApplicationActivation(_commonLibrary);
            activation.SetActivationId(activationId);
            if (!string.IsNullOrEmpty(productId))
            {
                activation.SetProductId(productId);
            }
            return activation;
        }

        /// <summary>
        /// After disposal this returns ContinueRequest without raising StatusUpdate. The handler is
        /// copied to a local so an unsubscribe between the check and the call cannot cause a null
        /// invocation. All subscribers share one args object, so Cancel holds whatever value it has
        /// after the last handler runs.
        /// </summary>
        protected virtual CallbackReturn OnStatusCallback(AsyncStatus oldStatus, AsyncStatus newStatus)
        {
            if (IsDisposed)
            {
                return CallbackReturn.ContinueRequest;
            }

            EventHandler<StatusCallbackEventArgs> eventHandler = StatusUpdate;
            if (eventHandler != null)
            {
                var args = new StatusCallbackEventArgs(oldStatus, newStatus);
                eventHandler.Invoke(this, args);
                if (args.Cancel)
                {
                    return CallbackReturn.CancelRequest;
                }
            }

            return CallbackReturn.ContinueRequest;
        }

        #endregion Private Members
    }
}
