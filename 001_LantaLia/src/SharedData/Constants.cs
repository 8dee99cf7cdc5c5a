/*
 * Constants gives compile-time app key, version, internal name and display name for three daemon
 * variants, each group sharing a name suffix. DaemonInfo has the same four fields as mutable
 * statics, which are null until some code assigns them.
 */
namespace SharedData
{
  public static class Constants
  {
    public const string AppKeyWNNDICloudd = "A540CEF3D36A";
    public const string VersionWNNDICloudd = "1.0.13";
    public const string AppNameWNNDICloudd = "meldefen_connect";
    public const string AppNamePrettyWNNDICloudd = "MeldeFen Connect";

    public const string AppKeyWNNDICloudXSd = "E7C36996FDF5";
    public const string VersionWNNDICloudXSd = "0.4";
    public const string AppNameWNNDICloudXSd = "meldefen_cloud_xs";
    public const string AppNamePrettyWNNDICloudXSd = "MeldeFen Cloud XS";

    public const string AppKeyWNNDIDXd = "2791FAAC9D18";
    public const string VersionWNNDIDXd = "1.0";
    public const string AppNameWNNDIDXd = "meldefen_connect_dx";
    public const string AppNamePrettyWNNDIDXd = "MeldeFen Connect DX";
  }

  public static class DaemonInfo
  {
    public static string AppKey;
    public static string Version;
    public static string AppName;
    public static string AppNamePretty;
  }
}
