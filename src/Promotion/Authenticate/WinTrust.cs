/*
 * Enumerations mirroring the option fields of the Windows WinVerifyTrust data structure. They
 * cover memory allocation, which object to verify, UI level, revocation checking, state handling,
 * provider flags and UI context.
 */
namespace MelsaRa.AppBuster.WinApp.Promotion.Authenticate
{
  internal enum AllocMethod
  {
    HGlobal,
    CoTaskMem
  };

  internal enum UnionChoice
  {
    /// <summary>
    /// Starts at 1, so File is the first union choice and the rest count up from it.
    /// </summary>
    File = 1,
    Catalog,
    Blob,
    Signer,
    Cert
  };

  internal enum UiChoice
  {
    All = 1,
    NoUI,
    NoBad,
    NoGood
  };

  internal enum RevocationCheckFlags
  {
    None = 0,
    /// <summary>
    /// WholeChain takes the value 1, following None.
    /// </summary>
    WholeChain
  };

  internal enum StateAction
  {
    Ignore = 0,
    Verify,
    Close,
    AutoCache,
    AutoCacheFlush
  };

  // Trust Provider Flags
  internal enum TrustProviderFlags
  {
    UseIE4Trust = 0x00000001,
    NoIE4Chain = 0x00000002,
    NoPolicyUsage = 0x00000004,
    RevocationCheckNone = 0x00000010,
    RevocationCheckEndCert = 0x00000020,
    RevocationCheckChain = 0x00000040,
    RecovationCheckChainExcludeRoot = 0x00000080,
    Safer = 0x00000100,
    HashOnly = 0x00000200,
    UseDefaultOSVerCheck = 0x00000400,
    LifetimeSigning = 0x00000800
  }

  internal enum UIContext
  {
    Execute = 0,
    Install = 1
  };
}
