/* Stand-in for FnpCommsSoap.dll and BrimerelFisher.Licensing.Interop.libFNP.dll. The library only
 * loads them and never calls into them; the Interop stand-in does their work itself, so they hold
 * no code of their own. */
