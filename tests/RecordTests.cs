using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using vs.com.galretro.pam.nivs;

public class RecordTests
{
    [Fact]
    public void Recording_WritesAnMp4IntoTheCameraFolder_UntilOnExit()
    {
        string dir = TestMedia.NewDir();
        File.WriteAllText(dir + "dlist.txt", "cam7," + TestMedia.ClipMRL + "\n");
        recLoop rl = new recLoop(dir);
        Thread.Sleep(3000);
        rl.onExit();

        string[] files = Directory.GetFiles(dir + "cam7");
        Assert.Single(files);
        Assert.Matches(new Regex(@"^\d{8}_\d\d_\d{6}_\d{6}\.mp4$"), Path.GetFileName(files[0]));
        Assert.Contains("codec_type=video", TestMedia.Run("ffprobe", "-v error -show_entries stream=codec_type " + files[0]));
    }
}
