/*
 * Shows the work items of a StreamLoop in a details list and lets the user act on the selected
 * one. The rows are fetched by index until getIiVRWorkItem gives null, and each row keeps its
 * IiVRWorkItem in Tag. The Play, Pause, Resume, Stop and Snapshot buttons call that item and then
 * rewrite only the Status column of every row. Reload resets the loop and rebuilds all rows. Exit
 * sets StopFlag and leaves the window open, so closing it is up to Close.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using vs.com.galretro.pam.nivs.itf;

namespace vs.com.galretro.pam.nivs.ui
{
    /// <summary>
    /// The admin window of the stream relay: lists the work items of a StreamLoop, plays, pauses,
    /// stops or snapshots the selected one, reloads the list and ends the service.
    /// </summary>
    public class StreamForm : Form
    {
        public delegate void InvokeDelegateVoid();
        /// <summary>
        /// The work a per-item button runs on the selected row's IiVRWorkItem; addItemButton wraps
        /// it with the selection check and the status refresh.
        /// </summary>
        private delegate void ItemAction(IiVRWorkItem item);

        private StreamLoop m_sl;
        private ListView m_lvStreams = new ListView();
        private Label m_lblMessage = new Label();

        public StreamForm(StreamLoop sl)
        {
            m_sl = sl;
            Text = "Video server streams";
            Size = new Size(800, 300);

            m_lvStreams.Name = "lvStreams";
            m_lvStreams.Dock = DockStyle.Fill;
            m_lvStreams.View = View.Details;
            m_lvStreams.FullRowSelect = true;
            m_lvStreams.MultiSelect = false;
            m_lvStreams.HideSelection = false;
            // The column order is relied on: refreshStatus writes SubItems[4], so Status must stay
            // the fifth column.
            foreach (string sColumn in new string[] { "ID", "Name", "Media type", "Play MRL", "Status" })
                m_lvStreams.Columns.Add(sColumn, 150);

            FlowLayoutPanel pnlButtons = new FlowLayoutPanel();
            pnlButtons.Dock = DockStyle.Bottom;
            pnlButtons.Height = 34;
            addItemButton(pnlButtons, "Play", (w) => w.player_play());
            addItemButton(pnlButtons, "Pause", (w) => w.player_set_pause(true));
            addItemButton(pnlButtons, "Resume", (w) => w.player_set_pause(false));
            addItemButton(pnlButtons, "Stop", (w) => w.player_stop());
            // player_snapshot gives null on failure; the message then names the item's ID instead
            // of a path.
            addItemButton(pnlButtons, "Snapshot", (w) =>
            {
                string sPath = w.player_snapshot();
                m_lblMessage.Text = sPath == null ? "Snapshot of " + w.ID + " failed." : "Snapshot: " + sPath;
            });
            // The loop is reset before the rows are rebuilt, so the new list shows the items as
            // they are after reset, with the first row selected again.
            addButton(pnlButtons, "Reload", (o, e) =>
            {
                m_sl.reset();
                refreshList();
            });
            // Only a flag is set here; the form stays open until Close is called.
            addButton(pnlButtons, "Exit", (o, e) =>
            {
                m_lblMessage.Text = "The service is stopping ...";
                m_sl.StopFlag = true;
            });

            m_lblMessage.Dock = DockStyle.Bottom;
            // The Fill-docked list is added first, so it takes what the two Bottom-docked controls
            // leave; the label, added last, sits below the buttons.
            Controls.Add(m_lvStreams);
            Controls.Add(pnlButtons);
            Controls.Add(m_lblMessage);
            refreshList();
        }

        /// <summary>
        /// Closes the window from any thread: StreamLoop.stop() calls it from the host's thread.
        /// </summary>
        public new void Close()
        {
            // Close hides Form.Close with new, so only calls through a StreamForm reference come
            // here; from another thread the close is posted with BeginInvoke and the caller does
            // not wait for it.
            if (InvokeRequired)
                BeginInvoke(new InvokeDelegateVoid(base.Close));
            else
                base.Close();
        }

        private void addButton(Control parent, string sText, EventHandler onClick)
        {
            Button btn = new Button();
            // The Name is "btn" plus the caption, such as "btnPause", which is how the buttons can
            // be found by name.
            btn.Name = "btn" + sText;
            btn.Text = sText;
            btn.Click += onClick;
            parent.Controls.Add(btn);
        }

        private void addItemButton(Control parent, string sText, ItemAction action)
        {
            addButton(parent, sText, (o, e) =>
            {
                // With no row selected, a click does nothing and refreshes nothing.
                if (m_lvStreams.SelectedItems.Count == 0) return;
                action((IiVRWorkItem)m_lvStreams.SelectedItems[0].Tag);
                refreshStatus();
            });
        }

        private void refreshList()
        {
            m_lvStreams.Items.Clear();
            IiVRWorkItem w;
            // The loop stops at the first index that gives null, so an item after such a gap is
            // never listed.
            for (int i = 0; (w = m_sl.getIiVRWorkItem(i)) != null; i++)
            {
                ListViewItem lvi = new ListViewItem(new string[] { w.ID, w.Name, w.MediaTypeName, w.PlayMRL, w.Status.ToString() });
                lvi.Tag = w;
                m_lvStreams.Items.Add(lvi);
            }
            // Selecting the first row gives the item buttons a target at once; HideSelection is
            // false, so the selection stays visible while a button has the focus.
            if (m_lvStreams.Items.Count > 0) m_lvStreams.Items[0].Selected = true;
        }

        private void refreshStatus()
        {
            foreach (ListViewItem lvi in m_lvStreams.Items)
                lvi.SubItems[4].Text = ((IiVRWorkItem)lvi.Tag).Status.ToString();
        }
    }
}
