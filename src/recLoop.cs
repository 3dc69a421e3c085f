using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Timers;

namespace vs.com.galretro.pam.nivs
{
    class recLoop
    {
        private Thread thMainLoop;
        private bool isRunning = true;
        private int mmss; 
        /// <summary>
        /// Set when construction falls in the last seconds before an hour boundary.
        /// </summary>
        private bool transition = false;        /* indicate this is now the exact     transition time at 5959 or 0000 in seconds */
        private string tsp;
        private DateTime dt;
        private System.Timers.Timer aTimer;
        private int stateCode = 0;

        private List<channel_recorder> recorders = new List<channel_recorder>();
        private List<ParamPair> parameters = new List<ParamPair>();
        private string[] tokens = new string[2];
        private string m_string = "";
        private string timestamp = "";
        private string timestamp2 = "";
        private string driveletter = "";
        DriveInfo[] allDrives = DriveInfo.GetDrives();
        private int round = 0;
        private int i = 0;



        public recLoop(string record_path)
        {
            dt = DateTime.Now;
            mmss = dt.Minute * 100 + dt.Second;
            // mmss is minutes*100 plus seconds, so 59:55 gives 5955, which lies inside this
            // window of 59:50 to 59:59.
            if (mmss <= 5959 && mmss > 5949)
                transition = true;
            else
                transition = false;
            try
            {
                using (StreamReader srd = new StreamReader(record_path + "dlist.txt"))
                while ((m_string = srd.ReadLine()) != null)
                {
                    /*         0         1         2  index
                     * i_capa_2_1, (12)rtsp...
                     * <camera ID> just for folder name
                     */
                    tokens = m_string.Split(new char[] { ',' }, 3, StringSplitOptions.RemoveEmptyEntries);
                    parameters.Add(new ParamPair(tokens[0], tokens[1]));
                    m_string = record_path + tokens[0];
                    if (!Directory.Exists(m_string))
                        Directory.CreateDirectory(m_string);
                    recorders.Add(new channel_recorder(tokens[1], m_string));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.StackTrace);
            }
            // Takes the path's root, such as a drive root with its separator, to match
            // DriveInfo.Name.
            driveletter = Path.GetPathRoot(record_path);
            this.getFreeSpace(driveletter);
            round = 0;
            stateCode = 0;


            for (i = 0; i < recorders.Count; i++)
                recorders[i].flip_flop[0].startRecording();

            thMainLoop = new Thread(MainLoop);
            thMainLoop.Start();

            #region>--- Create a aTimer..Controls when    to the next recorder...
            aTimer = new System.Timers.Timer();
            aTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
            aTimer.Interval = 900; /* Check the time every 0.9 second */
            aTimer.Enabled = true;
            #endregion<--- Create a aTimer...
        }

        private void OnTimedEvent(object source, ElapsedEventArgs e)
        {
            dt = DateTime.Now;
            // A second tick within the same second is ignored, so each hand-over runs once.
            if (dt.ToString("yyyyMMddHHmmss") == tsp) return;
            tsp = dt.ToString("yyyyMMddHHmmss");
            // At hh:59:50 a new file is started for every channel; at the top of the hour the
            // previous file is stopped, giving a ten-second overlap so no footage is lost at the
            // hand-over.
            if (tsp.EndsWith("5950"))
                stateCode = 1;      /*       It's in the minute1's meridian      */
            else if (tsp.EndsWith("0000"))
                stateCode = 2;      /*       It's in the hour's meridian      */
            else stateCode = 0;
        }

        public void onExit()
        {
            aTimer.Enabled = false;
            stateCode = 3;
            // Gives the main loop time to reach state 3 and stop every recorder, a second each,
            // before the thread is aborted.
            thMainLoop.Join(5000 + 1000 * recorders.Count);
            thMainLoop.Abort();
        }
        private long getFreeSpace(string drive)
        {
            long availableMB = 0;
            foreach (DriveInfo d in allDrives)
            {
                // Matches against the drive found in the constructor, not the argument passed in,
                // and returns 0 when no drive matches.
                if (driveletter.Equals(d.Name))
                {
                    availableMB = d.AvailableFreeSpace / 1024 / 1024;
                    Console.WriteLine("Drive {0}  {1}MBytes free", d.Name, availableMB);
                }
            }
            return availableMB;
        }
        private string getOldestFile(string recorded_video)
        {
            DirectoryInfo _dirInfo = new DirectoryInfo(recorded_video);

            //返回创建时间最早的文件 return the earliest created file

            FileInfo[] _finfos = _dirInfo.GetFiles("*.mp4");
            string earliest_filepath = "";
            string earliest_filetime = "21000101_00_235950";
            string temp;
            foreach (FileInfo f in _finfos)
            {
                // File names start with an 18-character timestamp that sorts in time order, so a
                // string compare finds the oldest; a shorter name throws.
                temp = f.Name.Substring(0, 18);
                if (temp.CompareTo(earliest_filetime) < 0) {
                    earliest_filepath = f.Name;
                    earliest_filetime = temp;
                }
            }
            return earliest_filepath;
        }

        private void MainLoop() {
            while (isRunning)
            {
                switch (stateCode)
                {

                    case 0:              /*              IDLE              */
                        Thread.Sleep(100);
                        break;

                    case 1:
                        stateCode = 0;
                        // This hand-over's recorders replace the running ones, which the next hour
                        // turn stops even after a start-up in the transition window.
                        transition = false;
                        aTimer.Enabled = false;        /*              stop the timer now              */
                        round++;
                        for (i = 0; i < recorders.Count; i++)
                        {
                            // Below 12000 MB free, one oldest file of this channel is deleted per
                            // hourly round before the new file starts.
                            if (getFreeSpace(recorders[i].record_path) < 12000)  /*       Leave 12 Giga Bytes on system drive       */
                            {
                                m_string = recorders[i].record_path + Path.DirectorySeparatorChar + getOldestFile(recorders[i].record_path);
                                // A folder with no mp4 file yet gives no name, so nothing is deleted.
                                if (File.Exists(m_string))
                                {
                                    Console.WriteLine("Delete ..." + m_string);
                                    File.Delete(m_string);
                                }
                            }
                            // round alternates the slot, so the new recorder never replaces the one
                            // still running until the hour turns.
                            recorders[i].flip_flop[round % 2] = new recorder(2000, "", recorders[i].mrl, recorders[i].record_path + Path.DirectorySeparatorChar + Arguments.getCompleteFilename());
                            recorders[i].flip_flop[round % 2].startRecording();
                        }
                        aTimer.Enabled = true;        /*              restart the timer now              */
                        break;

                    case 2:
                        // The first hour turn after a start-up in the transition window has no
                        // earlier recorder to stop: the one started then already runs into the new
                        // hour.
                        if (transition)
                        {
                            transition = false;
                            stateCode = 0;
                            break;
                        }
                        stateCode = 0;
                        aTimer.Enabled = false;        /*              stop the timer now              */
                        for (i = 0; i < recorders.Count; i++)
                        {
                            // Stops the recorder of the slot not just started; at round 1 that is
                            // slot 0, the one opened in the constructor.
                            recorders[i].flip_flop[(round - 1) % 2].stop();
                            recorders[i].flip_flop[(round - 1) % 2] = null;
                        }
                        aTimer.Enabled = true;        /*              restart the timer now              */
                        break;
                    case 3: 
                        for (i = 0; i < recorders.Count; i++)
                        {
                            if(recorders[i].flip_flop[0]!=null){
                                recorders[i].flip_flop[0].stop();
                            }
                            if (recorders[i].flip_flop[1] != null)
                            {
                                recorders[i].flip_flop[1].stop();
                            }
                            Thread.Sleep(1000);
                        }
                        recorders.Clear();
                        isRunning = false;
                        break;
                }
            }
        }
    }
    class channel_recorder
    {
        public string mrl;
        public string record_path;
        public recorder[] flip_flop = new recorder[2];

        public channel_recorder(string _mrl, string _path)
        {
            mrl = _mrl;
            record_path = _path;
            // Slot 0 is created at construction and started by recLoop; slot 1 is filled at the
            // first hourly round.
            flip_flop[0] = new recorder(2000, "", _mrl, _path + Path.DirectorySeparatorChar + Arguments.getCompleteFilename());
        }
    }
}
