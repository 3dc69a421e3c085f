/*
 * Tests the stream relay. StreamLoop must serve a listed clip over RTSP at the item's PlayMRL and
 * unload the item's domain on stop. The admin window must show the item, change its Status when
 * its buttons are clicked, and stop the service on Exit. stop must close the window from another
 * thread, even right after start. streamList writes a dlist block of ID, name, MRL and an sout
 * option naming the RTSP port.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using vs.com.galretro.pam.nivs;
using vs.com.galretro.pam.nivs.itf;
using vs.com.galretro.pam.nivs.ui;

public class StreamTests
{
    /// <summary>A stream/dlist.txt of one stream that plays the test clip and serves it as RTSP.</summary>
    static string streamList(int port)
    {
        string dir = TestMedia.NewDir();
        File.WriteAllText(dir + "dlist.txt", "# one stream\n1\ntest clip\n" + TestMedia.ClipMRL
            + "\n--sout=#rtp{sdp=rtsp://:" + port + "/}\n");
        return dir;
    }

    [Fact]
    public void Relay_ServesTheMediaAsRtspAtPlayMRL_AndStopUnloadsItsDomain()
    {
        // A stream listed first that cannot be made leaves no domain behind.
        string dir = streamList(18554);
        // A block with the port "x" is put in front, and it must yield no item, so index 0 is the
        // good stream and index 1 is null.
        File.WriteAllText(dir + "dlist.txt", "0\nbad port\n" + TestMedia.ClipMRL + "\n--sout=#rtp{sdp=rtsp://:x/}\n"
            + File.ReadAllText(dir + "dlist.txt"));
        // The last argument is false here, while the window tests pass true and then find a
        // StreamForm open.
        StreamLoop sl = new StreamLoop(TestMedia.NewEntryPoint(TestMedia.NewDir(), ""), dir, false);
        IiVRWorkItem item = sl.getIiVRWorkItem(0);
        try
        {
            Assert.Equal("rtsp://127.0.0.1:18554/", item.PlayMRL);
            Assert.Equal("Plain_media_file", item.MediaTypeName);
            Assert.Null(sl.getIiVRWorkItem(1));
            Assert.Contains("codec_type=video", TestMedia.Run("ffprobe", "-v error -show_entries stream=codec_type " + item.PlayMRL));
        }
        finally
        {
            sl.stop();
        }
        // Once stop has run, reading a member of the item throws AppDomainUnloadedException, since
        // the item lived in the domain that stop unloads.
        Assert.Throws<AppDomainUnloadedException>(() => item.ID);
    }

    [Fact]
    public void AdminWindow_ListsTheStream_StopAndPlayChangeItsStatus_ExitStopsTheService()
    {
        EntryPoint ep = TestMedia.NewEntryPoint(TestMedia.NewDir(), "");
        StreamLoop sl = new StreamLoop(ep, streamList(18555), true);
        StreamForm form = null;
        // Polls up to 100 times, 100 ms apart, until the window exists and has a handle, so that
        // Invoke can be used.
        for (int i = 0; i < 100 && (form == null || !form.IsHandleCreated); i++, Thread.Sleep(100))
            form = Application.OpenForms.OfType<StreamForm>().FirstOrDefault();
        ListView lv = (ListView)form.Controls.Find("lvStreams", false)[0];
        // Runs on the window's thread: it optionally clicks the named button, then gives the first
        // row's cells joined by "|".
        Func<string, string> click = (button) => (string)form.Invoke(new Func<string>(() =>
        {
            if (button != null) ((Button)form.Controls.Find(button, true)[0]).PerformClick();
            return string.Join("|", lv.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
        }));

        Assert.Equal("1|test clip|Plain_media_file|rtsp://127.0.0.1:18555/|Playing", click(null));
        Assert.EndsWith("|Paused", click("btnPause"));
        Assert.EndsWith("|Playing", click("btnResume"));
        // The item is paused before Stop, so Stop must give Stopped from the paused state as well.
        click("btnPause");
        Assert.EndsWith("|Stopped", click("btnStop"));
        Assert.EndsWith("|Playing", click("btnPlay"));
        // Exit must leave the EntryPoint stopped while the window itself stays open.
        click("btnExit");
        Assert.True(ep.IsStopped);

        // stop runs on a foreign thread; it must return within 10 s with the window closed.
        Thread stopper = new Thread(sl.stop);
        stopper.Start();
        Assert.True(stopper.Join(10000));
        Assert.DoesNotContain(form, Application.OpenForms.OfType<StreamForm>());
    }

    [Fact]
    public void AdminWindow_StopRightAfterStart_ClosesItAndReturns()
    {
        // An empty folder gives no streams, and stop comes straight after construction; no
        // StreamForm may remain open.
        StreamLoop sl = new StreamLoop(TestMedia.NewEntryPoint(TestMedia.NewDir(), ""), TestMedia.NewDir(), true);
        Thread stopper = new Thread(sl.stop);
        stopper.Start();
        Assert.True(stopper.Join(10000));
        Assert.Empty(Application.OpenForms.OfType<StreamForm>());
    }
}
