/*
 * Tests the capture side. ImageFileMaker should give one header followed by one frame. CapLoop
 * should capture moving frames into memory, snapshot each capturer on a loop and keep a limited
 * number of copies, clear the save folder only when save_path is set, and pick up a changed loop
 * file. mainXml builds the settings XML and sequenceDir builds a work folder holding header.bin
 * and, when given, main.xml and dlist.txt.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using vs.com.galretro.pam.nivs;

public class CaptureTests
{
    /// <summary>
    /// A null savePath leaves out the save_path item altogether, which is how the no-save-path case
    /// is built; every other key is always written.
    /// </summary>
    static string mainXml(string savePath, string loopFile, int enabled, int delay, int keptMax)
    {
        return "<data><global_params>"
            + (savePath == null ? "" : "<item key=\"save_path\" value=\"" + savePath + "\"/>")
            + "<item key=\"loop_config_file\" value=\"" + loopFile + "\"/>"
            + "<item key=\"loop_enabled\" value=\"" + enabled + "\"/>"
            + "<item key=\"loop_run_delay\" value=\"" + delay + "\"/>"
            + "<item key=\"loop_kept_max_file\" value=\"" + keptMax + "\"/>"
            + "<item key=\"loop_kept_filename_format\" value=\"$(filename)_HHmmss_ff\"/>"
            + "</global_params></data>";
    }

    static string sequenceDir(string mainXml, string dlist)
    {
        string dir = TestMedia.NewDir();
        File.Copy(TestMedia.HeaderBin, dir + "header.bin");
        if (mainXml != null) File.WriteAllText(dir + "main.xml", mainXml);
        if (dlist != null) File.WriteAllText(dir + "dlist.txt", dlist);
        return dir;
    }

    [Fact]
    public void ImageFileMaker_PutsHeaderAndFrameIntoOneImage()
    {
        string dir = sequenceDir(null, null);
        ImageFileMaker ifm = new ImageFileMaker(ImageType.SUB);
        byte[] frame = Enumerable.Repeat((byte)7, ImageFileMaker.SUB_IMAGE_DATA_LENGTH).ToArray();
        // Two rounds of addHeader and append must still give a single header and a single frame,
        // so each addHeader starts the image again.
        for (int i = 0; i < 2; i++)
        {
            ifm.addHeader(dir, true);
            ifm.append(frame, frame.Length);
        }
        Assert.Equal(File.ReadAllBytes(dir + "header.bin").Concat(frame), ifm.ImageData);
    }

    [Fact]
    public void Sequence_CapturesTheMovingSourceIntoMemory()
    {
        CapLoop cl = new CapLoop(null, sequenceDir(null, "# camera\n7," + TestMedia.ClipMRL + "\n"), 5, 10);
        try
        {
            // The waits let playback deliver frames: the first frame must not be all zero bytes,
            // and the second, taken later from the moving clip, must differ from it.
            Thread.Sleep(2000);
            byte[] first = cl.getCurrentPic("7", null).Skip(ImageFileMaker.SUB_IMAGE_HEADER_LENGTH).ToArray();
            Thread.Sleep(1000);
            byte[] second = cl.getCurrentPic("7", null).Skip(ImageFileMaker.SUB_IMAGE_HEADER_LENGTH).ToArray();
            Assert.Contains(first, b => b != 0);
            Assert.NotEqual(first, second);
        }
        finally
        {
            cl.stop();
        }
    }

    [Fact]
    public void Loop_SnapshotsEachCapturer_AndKeepsTheNewestCopies()
    {
        // A save path without a separator, an ID of date-format letters, and a loop key whose
        // camera gives no picture, so its copy fails every round.
        string dir = sequenceDir(mainXml("snap", "loop.txt", 1, 3, 2), "dm7," + TestMedia.ClipMRL + "\n");
        File.WriteAllText(dir + "loop.txt", "A=127.0.0.1:18556/a\n");
        Directory.CreateDirectory(dir + "snap/old");
        CapLoop cl = new CapLoop(null, dir, 5, 10);
        try
        {
            // The pre-existing snap/old folder must be gone right after construction.
            Assert.False(Directory.Exists(dir + "snap/old"));
            // The wait has to cover enough rounds for the copies to pass the cap of 2 set by
            // loop_kept_max_file, so exactly two may remain.
            Thread.Sleep(6000);
            Assert.True(File.Exists(dir + "snap/dm7.jpg"));
            string[] copies = Directory.GetFiles(dir + "snap/dm7");
            Assert.Equal(2, copies.Length);
            // The copy names come from the format "$(filename)_HHmmss_ff", so they start with the
            // ID "dm7_" followed by the time.
            Assert.All(copies, f => Assert.StartsWith("dm7_", Path.GetFileName(f)));
        }
        finally
        {
            cl.stop();
        }
    }

    [Fact]
    public void Settings_WithNoSavePath_LeaveTheFoldersOfTheWorkDirectory()
    {
        string dir = sequenceDir(mainXml(null, "", 0, 3, 0), null);
        Directory.CreateDirectory(dir + "keep");
        // The loop is built and stopped at once; without save_path, no folder of the work
        // directory may be removed.
        new CapLoop(null, dir, 5, 10).stop();
        Assert.True(Directory.Exists(dir + "keep"));
    }

    [Fact]
    public void Loop_ReloadsAChangedLoopFile_AddingNewKeysAndStoppingTheLeftOnes_KeepingTheDList()
    {
        string dir = sequenceDir(mainXml("snap/", "loop.txt", 1, 3, 0), "7," + TestMedia.ClipMRL + "\n");
        // The B line carries a trailing ",ignored", and the "#" line is a comment; both keys must
        // still be served.
        File.WriteAllText(dir + "loop.txt", "# cameras\nA=127.0.0.1:18556/a\nB=127.0.0.1:18556/b,ignored\n");
        CapLoop cl = new CapLoop(null, dir, 5, 10);
        try
        {
            Assert.NotNull(cl.getCurrentPic("A", null));
            Assert.NotNull(cl.getCurrentPic("7", null));
            // The new file drops A, keeps B, adds C, and has a bare "," line that must be skipped.
            File.WriteAllText(dir + "loop.txt", "B=127.0.0.1:18556/b\n,\nC=127.0.0.1:18556/c\n");
            // The write time is put a minute ahead, so the file is seen as changed even where the
            // clock would give the rewrite the same time as before.
            File.SetLastWriteTime(dir + "loop.txt", DateTime.Now.AddMinutes(1));
            Thread.Sleep(4500);
            // A, no longer listed, gives null; the dlist ID 7 is untouched, and B and C answer.
            Assert.Null(cl.getCurrentPic("A", null));
            Assert.NotNull(cl.getCurrentPic("7", null));
            Assert.NotNull(cl.getCurrentPic("B", null));
            Assert.NotNull(cl.getCurrentPic("C", null));
        }
        finally
        {
            cl.stop();
        }
    }
}
