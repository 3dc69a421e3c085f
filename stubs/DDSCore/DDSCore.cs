// Stand-in for the maker's service host DDSCore: it reads its DDSCore.exe.config into the module's
// configuration, builds the module's EntryPoint and runs init(), start() and stop() on it as the host
// does. Standard input takes "pic ID [type]" (the current picture into ID.bmp) and "quit".
using System;
using System.Configuration;
using System.IO;
using System.Threading;
using vs.com.dalbero.evdalor.telrerel.dci.ped.impl;
using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;
using vs.com.galretro.pam.nivs;

namespace DDSCore
{
    class ConsoleLog : IDCILog
    {
        public void log(int level, string message)
        {
            Console.Error.WriteLine("[{0}] {1}", level, message);
        }
    }

    static class Program
    {
        static void Main()
        {
            DCIConfiguration config = new DCIConfiguration();
            foreach (string key in ConfigurationManager.AppSettings.AllKeys)
                config.GlobalParamMap[key] = ConfigurationManager.AppSettings[key];
            foreach (ConnectionStringSettings cs in ConfigurationManager.ConnectionStrings)
                config.DBConnInfoMap[cs.Name] = cs.ConnectionString;

            EntryPoint ep = new EntryPoint(config, new ConsoleLog());
            ep.init();
            Thread thdInput = new Thread(() => readCommands(ep));
            thdInput.IsBackground = true;
            thdInput.Start();
            ep.start();
            ep.stop();
            Console.WriteLine("DDSCore: stopped.");
        }

        static void readCommands(EntryPoint ep)
        {
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length < 2 || words[0] != "pic")
                {
                    Console.WriteLine("commands: pic ID [type] | quit");
                    continue;
                }
                byte[] pic = ep.getCurrentPic(words[1], words.Length > 2 ? words[2] : null);
                if (pic == null)
                {
                    Console.WriteLine("no picture for " + words[1]);
                    continue;
                }
                File.WriteAllBytes(words[1] + ".bmp", pic);
                Console.WriteLine(Path.GetFullPath(words[1] + ".bmp"));
            }
            ep.StopFlag = true;
        }
    }
}
