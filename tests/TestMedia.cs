using System;
using System.Diagnostics;
using System.IO;
using vs.com.dalbero.evdalor.telrerel.dci.ped.impl;
using vs.com.galretro.pam.nivs;

/// <summary>
/// A moving test clip with a tone made once with ffmpeg, fresh folders, and the module's EntryPoint as the
/// host builds it.
/// </summary>
static class TestMedia
{
    static readonly Lazy<string> s_clip = new Lazy<string>(() =>
    {
        string path = NewDir() + "clip.ts";
        Run("ffmpeg", "-v error -f lavfi -i testsrc=size=352x288:rate=25 -f lavfi -i sine -t 40 -c:v libx264 -preset ultrafast -pix_fmt yuv420p -c:a mp2 " + path);
        return path;
    });

    /// <summary>The sample iVRroot's sequence/header.bin.</summary>
    public static string HeaderBin { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "header.bin"); } }

    public static string ClipMRL { get { return "file://" + s_clip.Value; } }

    /// <summary>A new empty folder, its path ending in a separator as the module's folders do.</summary>
    public static string NewDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "nivs-" + Guid.NewGuid().ToString("N")) + "/";
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static EntryPoint NewEntryPoint(string iVRroot, string enabledModuleFlag)
    {
        DCIConfiguration config = new DCIConfiguration();
        config.GlobalParamMap["iVRroot"] = iVRroot;
        config.GlobalParamMap["SystemStartupDelay"] = "0";
        config.GlobalParamMap["FPS"] = "5";
        config.GlobalParamMap["CameraStartupDelay"] = "0";
        foreach (string flag in new[] { "IsStreamModuleEnabled", "IsSequenceModuleEnabled", "IsRecordModuleEnabled" })
            config.GlobalParamMap[flag] = flag == enabledModuleFlag ? "1" : "0";
        return new EntryPoint(config, null);
    }

    /// <summary>Runs a program and gives what it printed; it is killed after 30 seconds.</summary>
    public static string Run(string program, string args)
    {
        ProcessStartInfo psi = new ProcessStartInfo(program, args);
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        using (Process p = Process.Start(psi))
        {
            var output = p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(30000)) p.Kill();
            return output.Result;
        }
    }
}
