/*
 * Callbacks a host app implements so the daemon can show message boxes and claim windows, report
 * connection and association state, offline configurations, tray icon changes, restarts, pending
 * updates and proxy connections.
 */
using Newtonsoft.Json.Linq;

namespace LantaLia
{
  public interface IApp
  {
    void OnShowMessageBox(string title, string message, bool error);
    void OnShowClaimWindow(string claimUrl, string claimCode);
    void OnScConnectionStateChange(bool online);
    void OnAssociationStateChanged(bool associated);
    void OnHasOfflineModule();
    void OnOfflineConfigurations(JArray configs);
    void OnCreateTrayIcon();
    void OnHideTrayIcon();
    void OnAppRestart();
    void OnUpdatePending();
    void OnProxyConnectionsUpdated(int port, string sourceName, bool added);
  }
}
