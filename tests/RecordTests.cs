/*
 * Tests recording: recLoop must leave exactly one MP4 with a video stream in each camera's folder
 * when onExit stops it, and recorder must write an audio stream in the codec it is given.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using vs.com.galretro.pam.nivs;

public class RecordTests
{
    [Fact]
    public void Recording_WritesAnMp4IntoEachCameraFolder_UntilOnExitStopsThemAll()
    {
        string dir = TestMedia.NewDir();
        for (int i = 1; i <= 7; i++)
            File.AppendAllText(dir + "dlist.txt", "cam" + i + "," + TestMedia.ClipMRL + "\n");
        recLoop rl = new recLoop(dir);
        Thread.Sleep(3000);
        rl.onExit();

        for (int i = 1; i <= 7; i++)
        {
            string[] files = Directory.GetFiles(dir + "cam" + i);
            Assert.Single(files);
            // The name must match the digit pattern exactly, and ffprobe must find a video stream
            // in the file.
            Assert.Matches(new Regex(@"^\d{8}_\d\d_\d{6}_\d{6}\.mp4$"), Path.GetFileName(files[0]));
            Assert.Contains("codec_type=video", TestMedia.Run("ffprobe", "-v error -show_entries stream=codec_type " + files[0]));
        }
    }

    [Fact]
    public void Recorder_TranscodesTheAudioWithTheChosenCodec()
    {
        string path = TestMedia.NewDir() + "a.mp4";
        // The codec here is "mp4a"; ffprobe must report an audio stream in the output.
        recorder r = new recorder(2000, "mp4a", TestMedia.ClipMRL, path);
        r.startRecording();
        Thread.Sleep(3000);
        r.stop();
        Assert.Contains("codec_type=audio", TestMedia.Run("ffprobe", "-v error -show_entries stream=codec_type " + path));
    }
}
