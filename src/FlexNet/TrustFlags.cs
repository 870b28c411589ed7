using System.ComponentModel;

namespace BrimerelFisher.Licensing.FlexNet
{
    /// <summary>
    /// <unmanaged>FNO_Licensing.h:FNP_TrustFlag_t</unmanaged>
    /// </summary>
    [System.Flags]
    public enum TrustFlags : uint
    {
        #region Fields

        /// <summary>
        /// <unmanaged>FNP_TRUST_UNTRUSTED</unmanaged>
        /// </summary>
        [Description("Not trusted.")]
        Untrusted = 0x00,

        /// <summary>
        /// <unmanaged>FNP_TRUST_RESTORE</unmanaged>
        /// </summary>
        [Description("Restore flag set to trusted")]
        TrustRestore = 0x1,

        /// <summary>
        /// <unmanaged>FNP_TRUST_HOST</unmanaged>
        /// </summary>
        [Description("Host flag set to trusted")]
        TrustHost = 0x2,

        /// <summary>
        /// <unmanaged>FNP_TRUST_TIME</unmanaged>
        /// </summary>
        [Description("Time trust flag set to trusted")]
        TrustTime = 0x4,

        /// <summary>
        /// <unmanaged>FNP_TRUST_FULLY_TRUSTED</unmanaged>
        /// </summary>
        [Description("All the trust flags are set to trusted")]
        FullyTrusted = TrustRestore | TrustHost | TrustTime,

        #endregion
    }
}
