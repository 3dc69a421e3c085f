/*
 * Tests the EntryPoint life cycle with only the sequence module turned on. sequenceService builds
 * a root folder whose sequence folder holds header.bin and a dlist with the single ID 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using vs.com.galretro.pam.nivs;

public class ServiceTests
{
    static EntryPoint sequenceService(out string root)
    {
        root = TestMedia.NewDir();
        Directory.CreateDirectory(root + "sequence");
        File.Copy(TestMedia.HeaderBin, root + "sequence/header.bin");
        File.WriteAllText(root + "sequence/dlist.txt", "1," + TestMedia.ClipMRL + "\n");
        return TestMedia.NewEntryPoint(root, "IsSequenceModuleEnabled");
    }

    [Fact]
    public void LifeCycle_InitCreatesTheEnabledModule_StopFlagEndsStart_StopStopsIt()
    {
        string root;
        EntryPoint ep = sequenceService(out root);
        Assert.True(ep.init());
        // A picture is already served after init, before start runs.
        Assert.NotNull(ep.getCurrentPic("1", "sub"));

        // start blocks, so it runs on its own thread; it must still be running after 500 ms and
        // must have set a heartbeat.
        Thread host = new Thread(() => ep.start());
        host.Start();
        Thread.Sleep(500);
        Assert.True(host.IsAlive);
        Assert.NotEqual(default(DateTime), ep.DCIProcessLife.LastHeartBeat);
        ep.StopFlag = true;
        Assert.True(host.Join(5000));

        // After stop no picture is served, and a second stop must not throw.
        ep.stop();
        Assert.Null(ep.getCurrentPic("1", "sub"));
        ep.stop();
    }

    [Fact]
    public void GetCurrentPic_IsHeaderThenNewestFrame_AndNullForAnUnknownID()
    {
        string root;
        EntryPoint ep = sequenceService(out root);
        ep.init();
        try
        {
            Thread.Sleep(2000);
            byte[] pic = ep.getCurrentPic("1", "sub");
            byte[] header = File.ReadAllBytes(root + "sequence/header.bin");
            // The picture is SUB_IMAGE_FILE_LENGTH bytes: the header file first, then a frame that
            // is not all zero bytes; an unknown ID gives null.
            Assert.Equal(ImageFileMaker.SUB_IMAGE_FILE_LENGTH, pic.Length);
            Assert.Equal(header, pic.Take(ImageFileMaker.SUB_IMAGE_HEADER_LENGTH));
            Assert.Contains(pic.Skip(ImageFileMaker.SUB_IMAGE_HEADER_LENGTH), b => b != 0);
            Assert.Null(ep.getCurrentPic("2", "sub"));
        }
        finally
        {
            ep.stop();
        }
    }
}
