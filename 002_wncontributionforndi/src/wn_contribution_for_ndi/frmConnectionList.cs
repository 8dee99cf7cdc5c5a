/*
 * Shows the offline TX and RX links in two lists, filled from Program.ConnectionsTX and
 * ConnectionsRX under their locks. Each row adds the latest SRT and general statistics stored for
 * the link's port. Add and Edit open a dialog built by reflection. Edit works on a JSON copy, and
 * saving stops and removes the original, adds the copy, writes both lists and refreshes. Calls
 * from other threads are queued onto the window's thread with BeginInvoke, which works because the
 * constructor creates the handle up front.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LantaLia;

namespace wn_contribution_for_ndi
{
    /// <summary>
    /// The offline links window: the TX and RX links with their state and latest statistics, and
    /// buttons to add, edit and delete a link. Its public methods may be called from any thread.
    /// </summary>
    public class frmConnectionList : Form
    {
        private ListView listTX;
        private ListView listRX;
        // Latest statistics by port; TX and RX links on the same port share them.
        private Dictionary<int, string> srtStatistics = new Dictionary<int, string>();
        /// <summary>
        /// Fed by HandleStats and kept apart from the SRT figures, so each fills its own column.
        /// </summary>
        private Dictionary<int, string> stats = new Dictionary<int, string>();

        public frmConnectionList()
        {
            Text = "Offline connections";
            Size = new Size(800, 500);

            // The panel has a single column, so controls fill the rows in the order added:
            // toolbar, list, toolbar, list. The two lists split the height left after the
            // auto-sized toolbars.
            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            listTX = CreateList();
            listRX = CreateList();
            // Each toolbar's factory decides whether Add creates a TX or an RX link.
            table.Controls.Add(CreateToolbar("TX links", listTX, () => new ConnectionTX()));
            table.Controls.Add(listTX);
            table.Controls.Add(CreateToolbar("RX links", listRX, () => new ConnectionRX()));
            table.Controls.Add(listRX);
            Controls.Add(table);

            // Closing only hides the window, so the tray menu can show it again.
            FormClosing += (s, e) =>
            {
                // Other close reasons, such as application exit or a system shutdown, let the
                // window really close.
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    Hide();
                }
            };
            // This fires on both show and hide, so the lists are refreshed whenever the window
            // becomes visible.
            VisibleChanged += (s, e) =>
            {
                ReloadTableTX();
                ReloadTableRX();
            };
            // The handle is made on the thread that runs the message loop, so calls from other
            // threads can be passed to it before the window is first shown.
            CreateHandle();
        }

        /// <summary>
        /// This hides Form.Show rather than overriding it. Only calls made through a
        /// frmConnectionList reference reach it; a call through a plain Form reference runs
        /// base.Show on the caller's thread.
        /// </summary>
        public new void Show()
        {
            RunOnUiThread(() =>
            {
                base.Show();
                Activate();
            });
        }

        public void ReloadTableTX()
        {
            // The connection lists are shared with other threads; FillList takes their lock while
            // reading them.
            RunOnUiThread(() => FillList(listTX, Program.ConnectionsTX, Program.ConnectionsTXLock));
        }

        public void ReloadTableRX()
        {
            RunOnUiThread(() => FillList(listRX, Program.ConnectionsRX, Program.ConnectionsRXLock));
        }

        public void HandleSrtStatistic(JObject data)
        {
            StoreStatistics(srtStatistics, data);
        }

        public void HandleStats(JObject data)
        {
            StoreStatistics(stats, data);
        }

        private void StoreStatistics(Dictionary<int, string> statistics, JObject data)
        {
            // The clone keeps the caller's object unchanged. For example, {"port":5000,"rtt":12}
            // is stored under key 5000 as {"rtt":12}.
            var values = (JObject)data.DeepClone();
            values.Remove("port");
            lock (statistics)
                statistics[data.Value<int>("port")] = values.ToString(Formatting.None);
            // Both tables are reloaded because the port may belong to a TX link, an RX link or
            // both.
            ReloadTableTX();
            ReloadTableRX();
        }

        /// <summary>
        /// Runs the action on the window's thread without waiting for it.
        /// </summary>
        private void RunOnUiThread(Action action)
        {
            // Calls that arrive after the window is disposed are dropped.
            if (IsDisposed)
                return;
            // BeginInvoke returns immediately, so the caller never waits on the UI thread; the
            // action runs later from the message loop.
            if (InvokeRequired)
                BeginInvoke(action);
            else
                action();
        }

        private static ListView CreateList()
        {
            var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
            list.Columns.Add("Port", 60);
            list.Columns.Add("IP", 120);
            list.Columns.Add("State", 100);
            list.Columns.Add("SRT statistics", 250);
            list.Columns.Add("Statistics", 250);
            return list;
        }

        private Control CreateToolbar(string title, ListView list, Func<Connection> newConnection)
        {
            var toolbar = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            toolbar.Controls.Add(new Label { Text = title, AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
            var add = new Button { Text = "Add", AutoSize = true };
            add.Click += (s, e) => EditConnection(newConnection(), null);
            var edit = new Button { Image = Properties.Resources.baseline_edit_black_18dp, Size = new Size(28, 28) };
            edit.Click += (s, e) =>
            {
                // The dialog edits a copy, so Cancel leaves the running link untouched; the
                // selected object is passed on as the one to replace.
                if (list.SelectedItems.Count == 1)
                    EditConnection(Copy((Connection)list.SelectedItems[0].Tag), (Connection)list.SelectedItems[0].Tag);
            };
            var delete = new Button { Image = Properties.Resources.baseline_delete_black_18dp, Size = new Size(28, 28) };
            delete.Click += (s, e) =>
            {
                if (list.SelectedItems.Count == 1)
                    DeleteConnection((Connection)list.SelectedItems[0].Tag);
            };
            toolbar.Controls.AddRange(new Control[] { add, edit, delete });
            return toolbar;
        }

        private void FillList<T>(ListView list, List<T> connections, object connectionsLock) where T : Connection
        {
            // Selection is restored by reference. An edited link is a new object, so it is no
            // longer selected after the reload.
            var selected = list.SelectedItems.Count == 1 ? list.SelectedItems[0].Tag : null;
            list.BeginUpdate();
            list.Items.Clear();
            // The lock order here is the connections lock, then srtStatistics, then stats; each
            // statistics lock is held only for a single lookup.
            lock (connectionsLock)
            {
                foreach (var connection in connections)
                {
                    string srtText, statsText;
                    lock (srtStatistics)
                        srtStatistics.TryGetValue(connection.Port, out srtText);
                    lock (stats)
                        stats.TryGetValue(connection.Port, out statsText);
                    // A port with no statistics yet shows empty cells rather than the text "null".
                    var item = new ListViewItem(new[] { connection.Port.ToString(), connection.Ip, connection.State.ToString(), srtText ?? "", statsText ?? "" }) { Tag = connection };
                    list.Items.Add(item);
                    item.Selected = connection == selected;
                }
            }
            list.EndUpdate();
        }

        private static Connection Copy(Connection connection)
        {
            // The JSON round trip uses the runtime type, so TX-only fields survive. State is
            // JsonIgnore, so the copy starts in the enum's default state, and NdiSources becomes a
            // new list.
            return (Connection)JsonConvert.DeserializeObject(JsonConvert.SerializeObject(connection), connection.GetType());
        }

        /// <summary>
        /// After the dialog, the edited copy replaces the original link, which is stopped first;
        /// the watcher then starts the copy. A new link has no original.
        /// </summary>
        internal void EditConnection(Connection connection, Connection original)
        {
            if (ShowEditDialog(connection))
                SaveConnection(connection, original);
        }

        internal void SaveConnection(Connection connection, Connection original)
        {
            // The original is removed and stopped before the copy is added, so the two are never
            // both in the list.
            if (original != null)
                DeleteConnection(original);
            if (connection is ConnectionTX tx)
            {
                lock (Program.ConnectionsTXLock)
                    Program.ConnectionsTX.Add(tx);
            }
            else
            {
                lock (Program.ConnectionsRXLock)
                    Program.ConnectionsRX.Add((ConnectionRX)connection);
            }
            SaveAndReload();
        }

        /// <summary>
        /// Takes the link out of its list before stopping it, so the watcher cannot start it again.
        /// </summary>
        internal void DeleteConnection(Connection connection)
        {
            if (connection is ConnectionTX tx)
            {
                lock (Program.ConnectionsTXLock)
                    Program.ConnectionsTX.Remove(tx);
                OfflineServer.StopConnection(tx);
            }
            else
            {
                lock (Program.ConnectionsRXLock)
                    Program.ConnectionsRX.Remove((ConnectionRX)connection);
                OfflineServer.StopConnection((ConnectionRX)connection);
            }
            SaveAndReload();
        }

        private void SaveAndReload()
        {
            // The locks are taken in the order TX then RX, so neither list can change while
            // SaveConnections runs.
            lock (Program.ConnectionsTXLock)
                lock (Program.ConnectionsRXLock)
                    Program.SaveConnections();
            ReloadTableTX();
            ReloadTableRX();
        }

        /// <summary>
        /// A dialog with one field for each setting of the link; the values are written back only
        /// when it is confirmed.
        /// </summary>
        private bool ShowEditDialog(Connection connection)
        {
            var dialog = new Form { Text = connection is ConnectionTX ? "TX link" : "RX link", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FormBorderStyle = FormBorderStyle.FixedDialog };
            var table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill };
            var apply = new List<Action>();
            // State exists only at run time and NdiSources gets a checked list below, so both are
            // left out of the generic fields.
            foreach (var property in connection.GetType().GetProperties().Where(p => p.Name != "State" && p.Name != "NdiSources"))
            {
                Control field;
                object value = property.GetValue(connection);
                if (property.PropertyType == typeof(bool))
                {
                    var checkBox = new CheckBox { Checked = (bool)value };
                    apply.Add(() => property.SetValue(connection, checkBox.Checked));
                    field = checkBox;
                }
                else if (property.PropertyType == typeof(int))
                {
                    // Minimum stays at its default of 0. Setting Value outside 0 to 65535 throws,
                    // so a stored negative value or one above 65535 cannot be shown.
                    var number = new NumericUpDown { Maximum = 65535, Value = (int)value };
                    apply.Add(() => property.SetValue(connection, (int)number.Value));
                    field = number;
                }
                else
                {
                    // Every other type is treated as a string. A null SrtEncryptionKey shows as
                    // empty and is saved back as "" if the dialog is confirmed.
                    var textBox = new TextBox { Text = (string)value ?? "", Width = 200 };
                    apply.Add(() => property.SetValue(connection, textBox.Text));
                    field = textBox;
                }
                table.Controls.Add(new Label { Text = property.Name, AutoSize = true });
                table.Controls.Add(field);
            }

            if (connection is ConnectionTX tx)
            {
                // The sources offered are the ones last found on the network and those the link has.
                var sources = new CheckedListBox { Width = 200, Height = 100, CheckOnClick = true };
                // Union drops duplicates, so a source both found on the network and already on the
                // link appears once, pre-checked.
                foreach (var source in NdiCloudServer.CurrentNdiSources.Union(tx.NdiSources))
                    sources.Items.Add(source, tx.NdiSources.Contains(source));
                // A new list replaces the old one instead of changing it in place.
                apply.Add(() => tx.NdiSources = sources.CheckedItems.Cast<string>().ToList());
                table.Controls.Add(new Label { Text = "NdiSources", AutoSize = true });
                table.Controls.Add(sources);
            }

            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            table.Controls.Add(ok);
            table.Controls.Add(cancel);
            dialog.AcceptButton = ok;
            dialog.CancelButton = cancel;
            dialog.Controls.Add(table);

            // The dialog is modal and owned by this window. On Cancel the apply actions never run,
            // so the link keeps its old values.
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return false;
            foreach (var action in apply)
                action();
            return true;
        }
    }
}
