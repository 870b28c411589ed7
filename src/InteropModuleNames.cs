/*
 * File names of the interop and installer DLLs, kept as const strings whose values the compiler
 * copies into every place that uses them.
 */
using System;

namespace BrimerelFisher.Licensing
{
	internal static class InteropModuleNames
	{
		public const String ActivationModuleName = "BrimerelFisher.Licensing.Interop.dll";

		public const String InstallerModuleName = "FNP_Act_Installer.dll";

		public const String ActivationLibFnpModuleName = "BrimerelFisher.Licensing.Interop.libFNP.dll";
		public const String FnpCommsSoapModuleName = "FnpCommsSoap.dll";
	} // class
} // namespace
