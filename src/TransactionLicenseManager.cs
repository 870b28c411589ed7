using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using BrimerelFisher.Licensing.FlexNet;
using BrimerelFisher.Licensing.Properties;

namespace BrimerelFisher.Licensing
{
  internal class TransactionLicenseManager : DisposableObject, ILicenseManager
  {

    /// <summary>
    /// This is the product ID of the built-in trial license that is kept installed.
    /// RepairTrustedStorage also uses it as the marker for the older dummy-license format.
    /// </summary>
    private const string DummyLicenseId = "XCALI-BRIMEREL";

    /// <summary>
    /// This is static, so the environment details are logged once per process rather than once per
    /// instance. It is set without locking, so concurrent constructors may each log them.
    /// </summary>
    private static bool _isEnvironmentLogged;

    private readonly LicenseServerCommunicationOptions _communicationOptions;
    private readonly ILoggerFacade _logger;
    private readonly CommonLibrary _commonLibrary;

    public event EventHandler<StatusCallbackEventArgs> StatusUpdate;

    public string Version { get; private set; }

    public bool IsVirtualMachine { get; private set; }

    #region "Static methods/Initialization"
    /// <summary>
    /// The static constructor runs before the first instance is created, so the interop assemblies
    /// are already resolvable when the constructor below touches the FlexNet wrappers.
    /// </summary>
    static TransactionLicenseManager()
    {
      // Ensure that our interop assembly is loaded from the same assembly as our own (i.e. our custom assembly probing).
      // This is necessary for assemblies that are loaded using Assembly.LoadFile (and thus not automatically resolved
      // by the runtime):      
      InteropAssemblyLoader.Load(InteropModuleNames.InstallerModuleName, true);
      InteropAssemblyLoader.Load(InteropModuleNames.FnpCommsSoapModuleName, true);
      InteropAssemblyLoader.Load(InteropModuleNames.ActivationModuleName, true);
      InteropAssemblyLoader.Load(InteropModuleNames.ActivationLibFnpModuleName, true);
    }
    #endregion        

    #region "Construction/Destruction"
    public TransactionLicenseManager(LicenseServerCommunicationOptions communicationOptions = null, ILoggerFacade logger = null)
    {
      try
      {
        _communicationOptions = communicationOptions ?? new LicenseServerCommunicationOptions();
        _logger = logger;

        _logger.LogDebug("Creating {0}.", GetType().Name);

        // First, attempt to install the client activation service. We need to activate
        // products ASAP and some third-party products may call thermotrinf.dll very early in their initialization process.
        try
        {
          // The activation service is installed before CommonLibrary is created. A failure here is
          // only logged, so construction continues without it.
          BrimerelActivationService.Install(logger);
        }
        catch (Exception e)
        {
          if(_logger != null)
            _logger.LogError(e);
        }

        // The order matters: the library handle comes first, then the Feature setup, then the
        // version and VM checks, because everything after this line reads through _commonLibrary.
        _commonLibrary = new CommonLibrary(logger, ActivationMode.Application); 
        Feature.InitializeHandle();
        Feature.CreateJob();
        Feature.SetAttribute();        
        Version = Feature.GetVersion();                       
        IsVirtualMachine = VirtualizationLibrary.GetVirtualMachineStatus(_commonLibrary);

        if(_logger != null && !_isEnvironmentLogged)
        {
          var assemblyName = Assembly.GetExecutingAssembly().GetName();
          _logger.LogDebug("Assembly={0}", assemblyName.FullName);

          var modules = InteropAssemblyLoader.GetModules(
            InteropModuleNames.InstallerModuleName,
            InteropModuleNames.FnpCommsSoapModuleName,
            InteropModuleNames.ActivationModuleName,
            InteropModuleNames.ActivationLibFnpModuleName);
          foreach(var module in modules)
          {
            _logger.LogDebug("{0}, Version={1}", module.FileName, module.FileVersionInfo.FileVersion);
          }
          _logger.LogDebug("Is64BitOS={0}, Is64BitProcess={1}, IsVM={2}, IsInternetAvailable={3}, OS Version={4}, MachineName={5}",
            Environment.Is64BitOperatingSystem, Environment.Is64BitProcess, IsVirtualMachine, IsInternetAvailable(), Environment.OSVersion, Environment.MachineName);          
          _isEnvironmentLogged = true;
        }

        // This runs last, after the library is initialized. Its own installation errors are logged
        // and not rethrown, so a missing trial license does not fail construction.
        AddBrimerelTrialLicenseIfNeeded();
      }
      catch(Exception e)
      {
        _logger.LogError(e);
        // Any initialization failure is wrapped so that callers see one exception type, with the
        // original error kept as the inner exception.
        throw new LicenseManagerException(string.Format("Initialization of {0} failed.", GetType().Name), e);
      }
    }

    /// <summary>
    /// Only _commonLibrary is released here, and only on explicit disposal. On the finalizer path,
    /// nothing is touched, because the managed object may already be finalized.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if(!disposing)
        return;

      if(_commonLibrary != null)
        _commonLibrary.Dispose();
    }
    #endregion

    #region "Event Handling"
    protected virtual CallbackReturn OnStatusCallback(AsyncStatus oldStatus, AsyncStatus newStatus)
    {
      // Prevent further activity if this object has been disposed:
      if(IsDisposed)
        return CallbackReturn.ContinueRequest;

      try
      {
        // The CompareExchange with null/null is an atomic read of the delegate. Handlers added or
        // removed on another thread therefore cannot produce a null between the check and the
        // call.
        var statusUpdate = Interlocked.CompareExchange(ref StatusUpdate, null, null);
        if(statusUpdate != null)
        {
          var e = new StatusCallbackEventArgs(oldStatus, newStatus);
          statusUpdate(this, e);

          // Any handler can cancel the native request by setting Cancel on the shared event args.
          if(e.Cancel)
            return CallbackReturn.CancelRequest;
        }

        return CallbackReturn.ContinueRequest;
      }
      catch(Exception e)
      {
        _logger.LogError(e);
        return CallbackReturn.ContinueRequest;
      }
    }
    #endregion
        
    #region "License info"
    /// <summary>
    /// Returns information about all the product licenses available.
    /// </summary>
    /// <param name="includeInvalid">
    /// If true, information about all license specifications defined in the ASR file will be returned. (Default)
    /// If false, information about only the valid license specifications defined in the ASR file will be returned.
    /// </param>
    /// <returns></returns>
    public ProductLicense[] GetAllProductLicenses(bool includeInvalid)
    {
      try
      {
        return GetProductLicensesInternal(null, includeInvalid).ToArray();
      }
      catch(Exception e)
      {
        _logger.LogError(e);
        throw;
      }
    }

    /// <summary>
    /// Returns information about all of the product licenses for the specified product ID.
    /// </summary>
    /// <param name="productId">The application's product ID.</param>
    /// <param name="includeInvalid">
    /// If true, information about all license specifications defined in the ASR file
    /// will be returned for the specified product ID. (Default)
    /// If false, information about only the valid license specifications defined in the ASR file
    /// will be returned for the specified product ID.
    /// </param>
    public ProductLicense[] GetProductLicenses(string productId, bool includeInvalid)
    {
      try
      {
        return GetProductLicensesInternal(productId, includeInvalid).ToArray();
      }
      catch(Exception e)
      {
        _logger.LogError(e);
        throw;
      }
    }

    /// <summary>
    /// Returns detailed information about the best license available for the specified product. 
    /// This ignores invalid licenses (e.g. temporary ones whose expiration date has past)
    /// and out of those that are valid, it returns the one with the highest license type and
    /// if there happens to be more than one license with the same type, it returns the one with
    /// the latest (i.e. maximum) expiration date. If the license abstract state is blank, the license specification is not installed.
    /// </summary>
    /// <param name="productId">The application's product ID.</param>
    public ProductLicense GetProductLicense(string productId)
    {
      try
      {
        var licenses = GetProductLicensesInternal(productId, false);
        // The license type is the primary sort key and the expiration date breaks ties. For
        // example, two Permanent licenses expiring in 2030 and 2031 resolve to the 2031 one. The
        // result is null when the product has no valid license.
        var best = licenses
          .OrderByDescending(pl => pl.LicenseType)
          .ThenByDescending(pl => pl.ExpirationDate)
          .FirstOrDefault();
        return best;
      }
      catch(Exception e)
      {
        _logger.LogError(e);
        throw;
      }
    }

    /// <summary>
    /// Returns the temporary or permanent product license that router1 should use when starting up.
    /// An exception is thrown if no such license is available.
    /// </summary>
    public ProductLicense GetTemporaryOrPermanentLicense(string productId)
    {
      var productLicense = GetProductLicense(productId);

      if (productLicense == null)
        throw new LicenseManagerException(string.Format(Resources.ValidLicenseNotFoundErrorMessage, productId));

      // Only Permanent and Temporary licenses are accepted here. A best license of any other type,
      // such as Trial or Disabled, is reported as not valid rather than not found.
      if (productLicense.LicenseType != ProductLicenseType.Permanent
        && productLicense.LicenseType != ProductLicenseType.Temporary)
        throw new LicenseManagerException(string.Format(Resources.LicenseNotValidErrorMessage, productId));

      return productLicense;
    }
    
    /// <summary>
    /// This is a lazy iterator. The LicenseSpecification is created on the first MoveNext and
    /// disposed only when enumeration ends or the enumerator is disposed. Callers must enumerate it
    /// fully or dispose it, which ToArray, FirstOrDefault and foreach all do.
    /// </summary>
    private IEnumerable<ProductLicense> GetProductLicensesInternal(string productId, bool includeInvalid )
    {
      using(var licenseSpecification = new LicenseSpecification(_commonLibrary))
      {
        var productLicenseSpecifications = licenseSpecification.GetProductLicenseSpecifications(includeInvalid);

        // A null or empty product ID means all products, with no product-ID or expiry filtering
        // applied here.
        if(string.IsNullOrEmpty(productId))
        {
          foreach (var productLicenseSpecification in productLicenseSpecifications)
          {
            var productLicense = new ProductLicense(productLicenseSpecification);
            yield return productLicense;
          }
        }
        else
        {
          foreach (var productLicenseSpecification in productLicenseSpecifications)
          {
            var licenseProductId = productLicenseSpecification.GetProductId();
            var licenseExpiration = productLicenseSpecification.GetExpirationDate();

            // NOTE: When invalid licenses are excluded, expired licenses are skipped.
            if (licenseProductId != null
              && licenseProductId.Equals(productId, StringComparison.OrdinalIgnoreCase))
            {
              // Expired licenses are skipped only when a product ID is given. With a null or empty
              // ID, every specification passes through, whatever includeInvalid is.
              if (!includeInvalid && licenseExpiration != null && licenseExpiration < DateTime.Now)
                continue;

              var productLicense = new ProductLicense(productLicenseSpecification);
              yield return productLicense;
            }
          }
        }
      }
    }

    private IEnumerable<string> GetProductIds(bool includeInvalid)
    {
      using (var licenseSpecification = new LicenseSpecification(_commonLibrary))
      {
        var productLicenseSpecifications = licenseSpecification.GetProductLicenseSpecifications(includeInvalid);

        foreach (var productLicenseSpecification in productLicenseSpecifications)
        {
          yield return productLicenseSpecification.GetProductId();
        }
      }
    }
    #endregion

    #region "Transaction Helpers"
    private CompositeTransaction CreateTransaction()
    {
      return new CompositeTransaction(_commonLibrary, _communicationOptions);
    }

    private CompositeTransaction CreateActivationTransaction(string productId, string activationCode, ActivatingUserInfo activatingUserInfo)
    {
      Requires.NotNullOrEmpty(productId, "productId");
      Requires.NotNullOrEmpty(activationCode, "activationCode");

      // The reference string records the machine, the user and the product and activation code. It
      // has diacritics stripped before it goes into the request.
      var referenceString = BuildReferenceString(activatingUserInfo, string.Format("Activate {0} with activation code {1}.", productId, activationCode));

      var transaction = CreateTransaction();
      // The transaction is disposed here only if building the request fails. On success, ownership
      // passes to the caller, who must dispose it.
      try
      {
        var request = transaction.AddTransactionRequest(referenceString);
        request.VendorDictionary["ProductId"] = productId;

        var action = request.AddAction(TransactionRequestActionType.Activate);
        action.SetAttributeValue(TransactionRequestActionAttribute.RightsIdValue, activationCode);

        return transaction;
      }
      catch
      {
        transaction.Dispose();
        throw;
      }
    }

    /// <summary>
    /// Checks the response actions received by sending back to the server.    
    /// </summary>    
    private void CheckTransactionResponse(CompositeTransaction transaction)
    {
      // The response may have configuration responses in there for older versions of the app that don't
      // issue them.  We need to skip those.
      var responseActions = transaction.GetResponseActions().Where(ra => ra.ResponseActionType != TransactionResponseActionType.Configure).ToArray();
      // A response with nothing but Configure actions counts as having no response.
      if(responseActions.Length == 0)
        throw new LicenseManagerException(Resources.NoResponseActionsErrorMessage);

      // several different actions used                    
      if(transaction.ActiveRequest == null)
        throw new LicenseManagerException(Resources.NoRequestErrorMessage);

      var requestActions = transaction.ActiveRequest.Actions;
      // Fewer response actions than request actions would make the positional lookup below run
      // past the end of the array, so that case is rejected up front with both counts in the
      // message.
      if(requestActions.Length > responseActions.Length)
        throw new LicenseManagerException(string.Format(Resources.IncorrectResponseActionCountErrorMessage, responseActions.Length, requestActions.Length));

      var index = 0;
      foreach(var requestAction in requestActions)
      {
        var responseAction = responseActions[index++];
        // Response actions are matched to request actions by position, so the first request action
        // is checked against the first non-Configure response action, and so on. Any surplus
        // response actions beyond the request count are never examined.
        if(responseAction.ResponseActionType == TransactionResponseActionType.ActivateDeny
          || responseAction.ResponseActionType == TransactionResponseActionType.ReturnDeny
          || responseAction.ResponseActionType == TransactionResponseActionType.RepairDeny)
          throw new LicenseManagerException(string.Format(Resources.LicensingTransactionFailedErrorMessage, responseAction.Reason));

        // validate response type corresponds to request action type
        var expectedResponseActionType = TransactionResponseActionType.Create;
        // Each request action type has exactly one acceptable success response: Activate expects
        // Create, Return expects Delete and Repair expects Repair. Any other request type keeps
        // the Create default.
        switch(requestAction.ActionType)
        {
          case TransactionRequestActionType.Activate:
            expectedResponseActionType = TransactionResponseActionType.Create;
            break;
          case TransactionRequestActionType.Return:
            expectedResponseActionType = TransactionResponseActionType.Delete;
            break;
          case TransactionRequestActionType.Repair:
            expectedResponseActionType = TransactionResponseActionType.Repair;
            break;
        }

        if(responseAction.ResponseActionType != expectedResponseActionType)
          throw new LicenseManagerException(string.Format(Resources.InvalidResponseActionTypeErrorMessage, responseAction.ResponseActionType, requestAction.ActionType));
      }
    }

    /// <summary>
    /// The same request shape serves both Return and Repair. Only the action type differs, and the
    /// license is identified by fulfillment ID rather than by activation code.
    /// </summary>
    private CompositeTransaction CreateReturnOrRepairTransaction(TransactionRequestActionType actionType, string productId, string fulfillmentId)
    {
      // Activate is rejected because it needs a rights ID, not a fulfillment ID.
      if(actionType != TransactionRequestActionType.Return && actionType != TransactionRequestActionType.Repair)
        throw new ArgumentException(Resources.ActionTypeMustBeReturnOrRepairMessage, "actionType");

      Requires.NotNullOrEmpty(productId, "productId");
      Requires.NotNullOrEmpty(fulfillmentId, "fulfillmentId");

      var transaction = CreateTransaction();
      try
      {
        var referenceString = BuildReferenceString(null,
          string.Format("{0} of product {1} license with fulfillment ID {2}.", actionType, productId, fulfillmentId));

        var request = transaction.AddTransactionRequest(referenceString);
        request.VendorDictionary["ProductId"] = productId;

        var action = request.AddAction(actionType);
        action.SetAttributeValue(TransactionRequestActionAttribute.FulfillmentId, fulfillmentId);

        return transaction;
      }
      catch
      {
        transaction.Dispose();
        throw;
      }
    }
    #endregion

    #region "Product License Main Helpers"
    /// <summary>
    /// Cancels a return request. 
    /// NOTE: This method will delete the ASR file and return the license back to its prior state.
    /// This should only be used in a disabled license state.
    /// </summary>    
    /// <param name="productLicense">The product license previously created with CreateReturnRequest whose state is Pending.</param>
    public void CancelReturnRequest(ProductLicense productLicense)
    {
      try
      {
        Requires.NotNull(productLicense, "productLicense");

        _logger.LogInformation("Cancelling return request for product {0} with fulfillment ID {1}.", productLicense.ProductId,
          productLicense.FulfillmentId);

        // It must be a disabled license state:
        if(productLicense.LicenseType != ProductLicenseType.Disabled)
          throw new LicenseManagerException("A return can only be cancelled on a disabled license.");

        using(var licenseSpecification = new LicenseSpecification(_commonLibrary))
        {
          // This throws ProductLicenseSpecificationNotFoundException when no stored specification
          // matches the license's fulfillment type, product ID and fulfillment ID.
          var productLicenseSpecification = FindMatchingProductLicenseSpecification(licenseSpecification, productLicense);
          using(var activationReturn = new ActivationReturn(licenseSpecification.CommonLibrary))
          {
            activationReturn.SetProductLicenseSpecification(productLicenseSpecification);
            activationReturn.CancelRequest();
          }
        }
      }
      catch(Exception e)
      {
        _logger.LogError(e);
        throw;
      }
    }

    /// <summary>
    /// This is shared by activation, return and repair responses. The type check in
    /// CheckTransactionResponse tells them apart by comparing against the stored request.
    /// </summary>
    private void ProcessResponse(string responseXml)
    {
      try
      {
        Requires.NotNullOrEmpty(responseXml, "responseXml");

        _logger.LogInformation("Processing response XML.");
        _logger.LogDebug("Response XML = \n{0}", responseXml);

        using(var transaction = CreateTransaction())
        {
          transaction.ProcessResponse(responseXml);
          CheckTransactionResponse(transaction);

          // Delete the "stored" request - The process is completed, the request is not needed anymore (has been sent).
          transaction.DeleteStoredRequest();
        }
      }
      catch(Exception e)
      {
        _logger.LogError(e);
        throw;
      }
    }
    #endregion

    #region "Product License Return"
    /// <summary>
    /// Returns a license back to the vendor.
    /// </summary>    
    public void ReturnOnline(ProductLicense productLicense)
    {
      try
      {
        Requires.NotNull(productLicense, "productLicense");

        _logger.LogInformation("Starting online return for product {0} with fulfillment ID {1}.", productLicense.ProductId,
          productLicense.FulfillmentId);

        // NOTE: It's possible that you can't sent the actual request to return the product because that no longer 
        // matches your machine, but at least we attempted to repair the problem first.
        RepairTrustedStorage();

        using(var transaction = CreateReturnOrRepairTransaction(TransactionRequestActionType.Return, productLicense.ProductId,
          productLicense.FulfillmentId))
        {
          transaction.Send(OnStatusCallback);
          CheckTransactionResponse(transaction);
          _logger.LogInformation("Online return of {0} succeeded.", productLicense.ProductId);
        }
      }
      catch(Exception e)
      {
        _logger.LogError(e);

        // On failure, delete any pending returns so we don't hang onto the product during offline return.
        try
        {
          // The lookup reads the trusted storage again after the failure. A return that was left
          // pending shows up as a Disabled license for this product, and cancelling it puts the
          // license back in its prior state. A failure while cancelling is swallowed so the
          // original exception is the one rethrown.
          var pendingReturn = GetProductLicensesInternal(productLicense.ProductId, false).FirstOrDefault(l => l.LicenseType == ProductLicenseType.Disabled);
          if(pendingReturn != null)
            CancelReturnRequest(pendingReturn);
        }
        catch
        {
          // Ignore errors from cancel operation.
        }

        // A bare throw keeps the stack trace of the original return failure, not of the cleanup
        // above.
        throw;
      }
    }

    /// <summary>
    /// Generates the XML that must be posted to the URL provided by ProductLicense.GetReturnUrl to request a 
    /// return of a license.
    /// </summary>
    /// <param name="productLicense">The product license previously created with GetProductLicense.</param>
    public string GenerateReturnRequest(ProductLicense productLicense)
    {
      try
      {
        Requires.NotNull(productLicense, "productLicense");

        _logger.LogInformation("Generating return request for product {0} with fulfillment ID {1}.", productLicense.ProductId,
          productLicense.FulfillmentId);

        using(var transaction = CreateReturnOrRepairTransaction(TransactionRequestActionType.Return, productLicense.ProductId,
          productLicense.FulfillmentId))
        {
          // Only the XML is returned. The transaction is disposed here, and the stored request it
          // leaves behind is later deleted by ProcessResponse.
          return transaction.ActiveRequest.GetRequestXml();
        }
      }
      catch(Exception e)
      {
        _logger.LogError(e);
        throw;
      }
    }

    /// <summary>
    /// Processes the returned XML to complete license returning.
    /// </summary>    
    public void ProcessReturnResponse(string responseXml)
    {
      ProcessResponse(responseXml);
    }
    #endregion

    #region "Product License Activation"        
    /// <summary>
    /// Adds the specified trial ASR file to the trusted storage. The trial ASR can also be pre-installed directly in 
    /// the trusted storage or activated directly from the LMS.
    /// </summary>
    public void ActivateTrialLicense(string asrXml)
    {
      try
      {
        Requires.NotNullOrEmpty(asrXml, "asrXml");

        // It's odd, but you actually have to load the license specification (regardless of whether it's trial or not)
        // how else is it supposed to know what is in the license specification.        
        var trialLicenseInfo = TrialLicenseInfo.Parse(asrXml);

        _logger.LogInformation("Adding {0} day trial license for product {1} to trusted storage.", 
          trialLicenseInfo.TrialDuration.TotalDays, trialLicenseInfo.ProductId);

        // NOTE: We have to make sure the trusted storage itself is properly signed or we won't have a good time
        // so we must repair the trusted storage before we try to add an ASR file.
        _commonLibrary.RepairLocalTrustedStorage();

        using (var trialLicensing = new TrialLicensing(_commonLibrary))
        {          
          using(var licenseSpecification = new LicenseSpecification(_commonLibrary))
          {
            // The ASR is added against the handle of a freshly opened LicenseSpecification, which
            // is disposed right after the add.
            trialLicensing.AddASRFromBuffer(licenseSpecification.Handle, asrXml);
          }
        }        
      }
      catch(Exception e)
      {
        _logger.LogError(e);
        throw;
      }
    }

    /// <summary>
    /// Activates a product license. If the license was created using GetProductLicense and allows
    /// automatic activation (see IsOnlineActivationAllowed), the license transaction is also sent to the vendor server to 
    /// finalize the license activation.
    /// </summary>    
    private ProductLicense ActivateOnline(string productId, string activationCode, ActivatingUserInfo activatingUserInfo)
    {
      try
      {
        // Only null is rejected here. Empty strings are rejected next by
        // CreateActivationTransaction through NotNullOrEmpty.
        Requires.NotNull(productId, "productId");
        Requires.NotNull(activationCode, "activationCode");

        _logger.LogInformation("Starting online activation of product {0}.", productId);

        // Carryover from Xcalibur - in case of crash, user kills process while attempting to activate,
        // etc.. put trusted storage in expected state before performing anything of substance.
        RepairTrustedStorage();

        using(var transaction = CreateActivationTransaction(productId, activationCode, activatingUserInfo))
        {
          // NOTE: When used against the TEST server, we currently have a problem with trial licensing.
          // Installing the trial works fine, but being unable to roll back causes InvalidFirstResponseSignature
          // signature verification errors. Until we get an updated TEST server, we need to work around what would normally
          // be a permanent product activation failure (mis-activation, really). So we catch the exception on first attempt
          // and go ahead and delete the trial license, and then try again to see if we can get it online.
          while (true)
          {
            try
            {
              transaction.Send(OnStatusCallback);
              break;
            }
            catch (TransactionException e)
            {
              // Only InvalidFirstResponseSignature triggers the trial-delete retry. Every other
              // transaction error, and any other exception type, goes straight to the outer
              // handler.
              if (e.TransactionError == TransactionError.InvalidFirstResponseSignature)
              {
                _logger.LogError(e);
                if (DeleteTrialLicense(productId))
                {
                  _logger.LogWarning("Attempting to correct the online activation problem by deleting the trial license for product ID {0}", productId);
                  continue;
                }
              }

              throw;
            }
          }

          CheckTransactionResponse(transaction);
          // The lookup after the response check re-reads storage. An activation that succeeded but
          // produced only a Trial or Disabled license still throws here.
          var license = GetTemporaryOrPermanentLicense(productId);
          _logger.LogInformation("Online activation of {0} succeeded.", productId);
          return license;
        }
      }
      catch(Exception e)
      {
        _logger.LogError(e);
        throw;
      }
    }

    private bool DeleteTrialLicense(string productId)
    {
      var hasTrialLicense = false;
      // Invalid licenses are included, so expired trials are deleted as well.
      var trialLicenses = GetProductLicensesInternal(productId, true)
        .Where(l => l.LicenseType == ProductLicenseType.Trial);

      foreach(var trialLicense in trialLicenses)
      {
        // DeleteLicense repairs the trusted storage after each removal.
        DeleteLicense(trialLicense);
        hasTrialLicense = true;
      }
      return hasTrialLicense;
    }

    public ProductLicense ActivateOnline(string productId, string activationCode)
    {
      return ActivateOnline(productId, activationCode, null);
    }

    public ProductLicense ActivateOnline(string productId, string activationCode, string name, string email, string company)
    {
      Requires.NotNull(productId, "productId");
      Requires.NotNull(activationCode, "activationCode");
      Requires.NotNull(name, "name");
      Requires.NotNull(email, "email");
      Requires.NotNull(company, "company");

      var activatingUserInfo = new ActivatingUserInfo { Name = name, Email = email, Company = company };
      return ActivateOnline(productId, activationCode, activatingUserInfo);
    }

    /// <summary>
    /// Generates XML to be posted to the URL provided by GetProductLicense for offline activation.
    /// </summary>    
    public string GenerateActivationRequest(string productId, string activationCode)
    {
      try
      {
        Requires.NotNull(productId, "productId");
        Requires.NotNull(activationCode, "activationCode");

        _logger.LogInformation("Generating activation request for product {0}.", productId);

        using(var transaction = CreateActivationTransaction(productId, activationCode, null))
        {
          return transaction.ActiveRequest.GetRequestXml();
        }
      }
      catch(Exception e)
      {
        _logger.LogError(e);
        throw;
      }
    }

    /// <summary>
    /// Generates XML to be posted to the URL provided by GetProductLicense for offline activation.
    /// </summary>    
    public string GenerateActivationRequest(string productId, string activationCode, string name, string email, string company)
    {
      try
      {
        Requires.NotNull(productId, "productId");
        Requires.NotNull(activationCode, "activationCode");
        Requires.NotNull(name, "name");
        Requires.NotNull(email, "email");
        Requires.NotNull(company, "company");

        var activatingUserInfo = new ActivatingUserInfo { Name = name, Email = email, Company = company };

        _logger.LogInformation("Generating activation request for product {0}.", productId);

        using(var transaction = CreateActivationTransaction(productId, activationCode, activatingUserInfo))
        {
          return transaction.ActiveRequest.GetRequestXml();
        }
      }
      catch(Exception e)
      {
        _logger.LogError(e);
        throw;
      }
    }

    /// <summary>
    /// Processes the response previously obtained from the GetActivationRequest.
    /// </summary>    
    public void ProcessActivationResponse(string responseXml)
    {
      // This returns null instead of throwing for null or malformed XML, or when there is no
      // productId entry. Malformed XML is then rejected by ProcessResponse itself.
      var productId = ActivationResponseParser.GetProductId(responseXml);

      // This uses the same retry rule as online activation: delete the trial licenses for the
      // product and process the same response XML again. If the product ID could not be parsed,
      // the lookup by a null ID matches every license, so every trial license on the machine is
      // deleted before the retry.
      while (true)
      {
        try
        {
          _logger.LogInformation("Processing activation response for product ID {0}", productId);
          ProcessResponse(responseXml);
        }
        catch (TransactionException e)
        {
          if (e.TransactionError == TransactionError.InvalidFirstResponseSignature)
          {
            _logger.LogError(e);
            if (DeleteTrialLicense(productId))
            {
              _logger.LogWarning("Attempting to correct the offline activation failure by deleting the trial license for product ID {0}", productId);
              continue;
            }
          }

          throw;
        }

        break;
      }
    }
    #endregion

    #region "Product License Repair"
    /// <summary>
    /// Repairs the product license. The server identifies the activations with the specified
    /// transaction fulfillment ID and returns corresponding license definitions (ASR files). These files are stored on the file 
    /// system.
    /// </summary>    
    /// <param name="productLicense">The product license previously created with GetProductLicense</param>
    public void RepairOnline(ProductLicense productLicense)
    {
      try
      {
        Requires.NotNull(productLicense, "productLicense");

        _logger.LogInformation("Starting online repair for product {0} with fulfillment ID {1}.", productLicense.ProductId,
          productLicense.FulfillmentId);

        // Carryover from Xcalibur - in case of crash, user kills process while attempting to activate,
        // etc.. put trusted storage in expected state before performing anything of substance.
        RepairTrustedStorage();

        using(var transaction = CreateReturnOrRepairTransaction(TransactionRequestActionType.Repair, productLicense.ProductId,
          productLicense.FulfillmentId))
        {
          transaction.Send(OnStatusCallback);
          CheckTransactionResponse(transaction);
          // The null check on the logger applies to this call only.
          if (_logger != null) _logger.LogInformation("Online repair of {0} succeeded.", productLicense.ProductId);
        }
      }
      catch(Exception e)
      {
        _logger.LogError(e);
        throw;
      }
    }

    /// <summary>
    /// Generates the XML that must be posted to the URL provided by ProductLicense.GetRepairUrl to request a 
    /// repair of a license.
    /// </summary>    
    /// <param name="productLicense">The product license previously created with GetProductLicense.</param>
    public string GenerateRepairRequest(ProductLicense productLicense)
    {
      try
      {
        Requires.NotNull(productLicense, "productLicense");

        _logger.LogInformation("Generating repair request for product {0} with fulfillment ID {1}.", productLicense.ProductId,
          productLicense.FulfillmentId);

        using(var transaction = CreateReturnOrRepairTransaction(TransactionRequestActionType.Repair, productLicense.ProductId,
          productLicense.FulfillmentId))
        {
          return transaction.ActiveRequest.GetRequestXml();
        }
      }
      catch(Exception e)
      {
        _logger.LogError(e);
        throw;
      }
    }

    /// <summary>
    /// Processes the repair response previously obtained from GenerateRepairRequest.
    /// </summary>    
    public void ProcessRepairResponse(string responseXml)
    {
      ProcessResponse(responseXml);
    }
    #endregion

    #region "Internet"
    public bool IsInternetAvailable()
    {
      return InternetUtilities.IsConnected();
    }
    #endregion

    #region "Product License Deletion"
    /// <summary>
    /// Use to restore the trusted storage back into a valid state.
    /// </summary>    
    public void RepairTrustedStorage()
    {
      try
      {
        // A repair failure is logged and swallowed, so that the dummy-license check and the trial
        // reinstall below still run.
        _commonLibrary.RepairLocalTrustedStorage();
      }
      catch (Exception e)
      {
        _logger.LogError(e);
      }

      // There was a bug in our builds where product ID's created internally for the development of activation were
      // incorrect, BRIMEREL-USER, BRIMEREL-TEST, but we don't have a good way to guard this with an environment yet.
      // NOTE: We are still using the much older dummy license so its format is different.
      var dummyLicense = GetProductLicense(DummyLicenseId);
      if (dummyLicense != null)
      {
        // Check to see if there are any older licenses...
        var hasOlderLicenses = GetProductIds(true).Any(id => !id.StartsWith("XCALI-", StringComparison.OrdinalIgnoreCase));
        if (hasOlderLicenses)
        {
          _logger.LogInformation("Older licenses detected, refreshing {0} license.", DummyLicenseId);
          DeleteLicense(dummyLicense);
        }
      }

      // This runs every time, so after a deletion above, the dummy license is reinstalled in the
      // newer format.
      AddBrimerelTrialLicenseIfNeeded();
      _logger.LogInformation("Trusted storage repaired.");
    }

    /// <summary>
    /// This does nothing when a valid dummy license is already present. Install failures are
    /// wrapped for logging only and never thrown.
    /// </summary>
    private void AddBrimerelTrialLicenseIfNeeded()
    {
      var dummyProductLicense = GetProductLicense(DummyLicenseId);
      if (dummyProductLicense != null)
      {
        return;
      }

      try
      {
        ActivateTrialLicense(Resources.BrimerelTrialLicense);

        _logger.LogInformation("{0} license installed into trusted storage.", DummyLicenseId);        
      }
      catch(Exception e)
      {
        e = new LicenseManagerException(string.Format("Unable to install {0} license into trusted storage.", DummyLicenseId), e);
        _logger.LogError(e);
      }
    }

    public void DeleteLicense(ProductLicense productLicense)
    {
      try
      {
        Requires.NotNull(productLicense, "productLicense");

        _logger.LogInformation("Deleting {0} license for product {1} with fulfillment ID {2}.", 
          productLicense.LicenseType, productLicense.ProductId, productLicense.FulfillmentId);

        using(var licenseSpecification = new LicenseSpecification(_commonLibrary))
        {
          var productLicenseSpecification = FindMatchingProductLicenseSpecification(licenseSpecification, productLicense);
          // Storage is repaired right after the delete so that the remaining specifications stay
          // consistent for later reads.
          licenseSpecification.DeleteProductLicenseSpecification(productLicenseSpecification);
          _commonLibrary.RepairLocalTrustedStorage();
        }
      }
      catch(Exception e)
      {
        _logger.LogError(e);
        throw;
      }
    }
    #endregion

    #region "Static helpers"    
    /// <summary>
    /// FormD splits each accented letter into its base letter plus combining marks. Dropping the
    /// NonSpacingMark characters and recomposing turns "Müller" into "Muller". Characters with no
    /// decomposition, such as "ß", are left unchanged.
    /// </summary>
    private static string RemoveDiacritics(string value)
    {
      var stringBuilder = new StringBuilder();

      string normalizedString = value.Normalize(System.Text.NormalizationForm.FormD);
      foreach(var c in normalizedString)
      {
        var unicodeCategory = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
        if(unicodeCategory != System.Globalization.UnicodeCategory.NonSpacingMark)
        {
          stringBuilder.Append(c);
        }
      }

      return (stringBuilder.ToString().Normalize(System.Text.NormalizationForm.FormC));
    }

    /// <summary>
    /// The machine name, the user domain and the user name are always included. The company, name
    /// and email are added only when user info is supplied, and the context only when it is
    /// non-empty.
    /// </summary>
    private static string BuildReferenceString(ActivatingUserInfo activatingUserInfo, string context = null)
    {
      string referenceString = string.Format("Machine Name: {0}, User: {1}\\{2}",
        Environment.MachineName, Environment.UserDomainName, Environment.UserName);

      if(activatingUserInfo != null)
      {
        referenceString += string.Format(", Company: {0}, Name: {1}, Email: {2}",
          activatingUserInfo.Company, activatingUserInfo.Name, activatingUserInfo.Email);

      }
      
      if (!string.IsNullOrEmpty(context))
        referenceString += ", Context: " + context;

      // Remove characters with umlauts (these will cause authentication DLL errors/crashes with XML)
      return RemoveDiacritics(referenceString);
    }

    private static ProductLicenseSpecification FindMatchingProductLicenseSpecification(LicenseSpecification licenseSpecification,
      ProductLicense productLicense, bool throwExceptionIfNotFound = true)
    {
      Requires.NotNull(licenseSpecification, "licenseSpecification");
      Requires.NotNull(productLicense, "productLicense");

      // All three fields must match with ordinal string equality. The product ID here is compared
      // case-sensitively, unlike the case-insensitive filter in GetProductLicensesInternal.
      var productLicenseSpecification = licenseSpecification
        .GetProductLicenseSpecifications(true)
        .FirstOrDefault(ls =>
          ls.GetFulfillmentType() == productLicense.FulfillmentType &&
          ls.GetProductId() == productLicense.ProductId &&
          ls.GetFulfillmentId() == productLicense.FulfillmentId);

      // If throwing is disabled, the caller gets null and has to check for it.
      if(throwExceptionIfNotFound && productLicenseSpecification == null)
      {
        var message = "No matching product license specification found for license:\n" + productLicense.ToString();
        throw new ProductLicenseSpecificationNotFoundException(message);
      }
      return productLicenseSpecification;
    }
    #endregion

    #region "ActivationResponseParser"
    private static class ActivationResponseParser
    {
      public static string GetProductId(string responseXml)
      {
        if (responseXml == null)
          return null;

        try
        {
          var doc = XDocument.Parse(responseXml);
          var rootElement = StripNamespaces(doc.Root);
          if (rootElement == null)
            return null;

          // Only the first FulfillmentDictionary anywhere in the document is read.
          var fulfillmentDictionary = rootElement.Descendants("FulfillmentDictionary").FirstOrDefault();
          if (fulfillmentDictionary == null)
            return null;

          return GetDictionaryValue(fulfillmentDictionary, "productId");
        }
        catch (Exception)
        {
          return null;
        }
      }

      // Removes namespaces from the input XML so it can be processed without a namespace on each element name.
      // http://stackoverflow.com/questions/1147231/xml-parsing-disregard-also-remove-namespaces
      private static XElement StripNamespaces(XElement rootElement)
      {
        if (rootElement == null) return null;
        foreach (var e in rootElement.DescendantsAndSelf())
        {
          // Element names are rewritten in place, so this changes the parsed document itself. That
          // is acceptable here because the document is used only for this lookup.
          if (e.Name.Namespace != XNamespace.None)
          {
            e.Name = XNamespace.None.GetName(e.Name.LocalName);
          }
          // Namespace declarations are dropped, and attributes in namespaces other than xml are
          // renamed to their local names, so lookups by plain name match.
          if (e.Attributes().Any(attribute => attribute.IsNamespaceDeclaration || (attribute.Name.Namespace != XNamespace.None && attribute.Name.Namespace != XNamespace.Xml)))
          {
            e.ReplaceAttributes(e.Attributes().Where(attribute => !attribute.IsNamespaceDeclaration).Select(attribute => (attribute.Name.Namespace != XNamespace.None && attribute.Name.Namespace != XNamespace.Xml) ? new XAttribute(XNamespace.None.GetName(attribute.Name.LocalName), attribute.Value) : attribute));
          }
        }
        return rootElement;
      }

      private static string GetDictionaryValue(XElement dictionaryElement, string key)
      {
        Requires.NotNull(dictionaryElement, "dictionaryElement");

        var entries = dictionaryElement.Descendants("Entry");
        var entryElement = entries.FirstOrDefault(e =>
        {
          var keyElement = e.Element("Key");
          // Keys are compared case-insensitively, so "productId" also matches "ProductID". The
          // first matching entry wins.
          return keyElement != null && string.Equals(keyElement.Value, key, StringComparison.OrdinalIgnoreCase);
        });
        if (entryElement == null)
          return null;

        var stringElement = entryElement.Element("Value");
        return stringElement != null ? stringElement.Value : null;
      }
    }
    #endregion
  }
}
