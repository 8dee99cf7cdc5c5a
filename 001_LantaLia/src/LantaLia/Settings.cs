using System.Collections.Generic;

namespace LantaLia
{
  /// <summary>
  /// Stored daemon settings; every property is publicly settable.
  /// </summary>
  public class Settings
  {
    // current state
    public bool Registered { get; set; }

    // registration
    public string Code { get; set; }
    public string LicenseKey { get; set; }

    // app settings
    public string RecordingDirectory { get; set; }

    public bool Activated { get; set; }

    // URLs
    public string ClaimUrl { get; set; }

    public string AuthToken { get; set; }

    public string OfflineExpiryToken { get; set; }

    public string Environment { get; set; }

    // diagnostics
    public bool ExtensiveLogging { get; set; }

    /// <summary>
    /// Nullable, so an unset value can be told apart from an explicit false.
    /// </summary>
    public bool? Diagnostics { get; set; }

    public List<string> Modules { get; set; } = new List<string>();

    /// <summary>
    /// When set, the mDNS query goes to this address instead of the broadcast address.
    /// </summary>
    public string MdnsAddress { get; set; }
  }
}
