/*
 * Hosts a video service process. The constructor reads paths, delays and frame settings from the
 * global parameter map. init builds up to three optional modules (live streams, frame capture,
 * recording), each only when its flag is "1". start then blocks, sending a heartbeat every three
 * seconds until the stop flag is set, and stop tears the modules down once. Camera IDs can also be
 * turned into dlist.txt lines: each ID is looked up in the SMP database and turned into an RTSP
 * address, then appended to the sequence folder's list, and a backup is restored when any lookup
 * fails.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Data;
using System.Collections.Generic;
using vs.com.dalbero.evdalor.telrerel.dci.ped.impl;
using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;
using vs.com.dalbero.quabenex.telrerel.dci.ped.itf;
using vs.com.galretro.pam.nivs.itf;
using System.Timers;
using System.Threading;
using System.Windows.Forms;
using vs.com.galretro.pam.nivs.ui;

namespace vs.com.galretro.pam.nivs
{
    public class EntryPoint : DCIApplicationBase, vs.com.galretro.pam.nivs.itf.ISMP_iVR
    {
        public static string[,] mrls = new string[16, 2];
        string iVRroot = null;
        string IntString=null;
        string RecordConfig = null;
        string BindTo = null;
        string Overwrite = null;
        /// <summary>
        /// The constructor overwrites these defaults. TryParse stores 0 when a value does not
        /// parse, and the keys read directly must exist. So only m_FrameQueueLength keeps its 10,
        /// and only when neither FrameQueueLength nor FrameQueueTime is present.
        /// </summary>
        private int m_SystemStartupDelay = 10;
        private int m_CameraStartupDelay = 5;
        private int m_FPS = 5;
        private int m_FrameQueueLength = 10;
        private string m_StreamFileFoldername;
        private string m_SeqFileFoldername;
        private string[] prefixs = new string[3];
        private DataTable MRLs = new DataTable();
        /// <summary>
        /// Each loop stays null when its module flag is not "1" in init; stop and getCurrentPic
        /// depend on that.
        /// </summary>
        private StreamLoop m_stream_loop;
        private CapLoop m_capture_loop;
        private recLoop m_rec_loop;

        public EntryPoint(IDCIConfiguration idcic, IDCILog idcil)
            : base(idcic, idcil)
        {
            // Loads the Spring root context from configuration; only that side effect is used
            // here, and getMRL fetches the same registry again later.
            Spring.Context.Support.ContextRegistry.GetContext();
            string s = ((System.Collections.Generic.Dictionary<string, object>)m_idcic.GlobalParamMap)["iVRroot"].ToString();
            // A value without a drive colon is resolved against the current directory. The folder
            // names below are appended with no separator, so the configured root is expected to
            // end with one: "D:/ivr/" gives "D:/ivr/stream/".
            if (s.IndexOf(':') == -1)
                s = Path.GetFullPath(s);
            iVRroot = s;

            //prepare folders
            m_StreamFileFoldername = s + "stream/";
            m_SeqFileFoldername = s + "sequence/";

            int.TryParse(((System.Collections.Generic.Dictionary<string, object>)m_idcic.GlobalParamMap)["SystemStartupDelay"].ToString(), out m_SystemStartupDelay);
            // FPS is parsed before the queue settings because FrameQueueTime is converted with it.
            int.TryParse(((System.Collections.Generic.Dictionary<string, object>)m_idcic.GlobalParamMap)["FPS"].ToString(), out m_FPS);
            // FrameQueueLength wins when both keys are present; with neither, the default of 10
            // frames stays.
            if (((System.Collections.Generic.Dictionary<string, object>)m_idcic.GlobalParamMap).ContainsKey("FrameQueueLength"))
                int.TryParse(((System.Collections.Generic.Dictionary<string, object>)m_idcic.GlobalParamMap)["FrameQueueLength"].ToString(), out m_FrameQueueLength);
            else if (((System.Collections.Generic.Dictionary<string, object>)m_idcic.GlobalParamMap).ContainsKey("FrameQueueTime"))
            {
                int.TryParse(((System.Collections.Generic.Dictionary<string, object>)m_idcic.GlobalParamMap)["FrameQueueTime"].ToString(), out m_FrameQueueLength);
                // Converts seconds to frames: a FrameQueueTime of 3 at 5 FPS gives a queue of 15.
                m_FrameQueueLength *= m_FPS;
            }
            int.TryParse(((System.Collections.Generic.Dictionary<string, object>)m_idcic.GlobalParamMap)["CameraStartupDelay"].ToString(), out m_CameraStartupDelay);
        }
        #region life cycle
        /// <summary>
        /// All three flag keys must be in the map. The stream loop, built first, already loads and
        /// starts its streams inside its constructor.
        /// </summary>
        public override bool init()
        {
            base.init();
            Console.Out.WriteLine(Assembly.GetExecutingAssembly().FullName + ": init() is called.");

            Console.WriteLine("init(): start initializing service ...");

            if (((System.Collections.Generic.Dictionary<string, object>)m_idcic.GlobalParamMap)["IsStreamModuleEnabled"].ToString() == "1")
            {
                // The admin form is shown only when compareGlobalParam for show_admin_gui returns
                // 0.
                m_stream_loop = new StreamLoop(this, m_StreamFileFoldername, m_idcic.compareGlobalParam<int>("show_admin_gui", 1, -1) == 0);
            }
            if (((System.Collections.Generic.Dictionary<string, object>)m_idcic.GlobalParamMap)["IsSequenceModuleEnabled"].ToString() == "1")
            {
                m_capture_loop = new CapLoop(this, m_SeqFileFoldername, m_FPS, m_FrameQueueLength);
            }
            if (((System.Collections.Generic.Dictionary<string, object>)m_idcic.GlobalParamMap)["IsRecordModuleEnabled"].ToString() == "1")
            {
                // Recording reads its own list from the record folder under the root.
                m_rec_loop = new recLoop(iVRroot + "record/");
            }

            // Blocks init for the configured delay in seconds after the loops were created.
            Thread.Sleep(m_SystemStartupDelay * 1000);

            Console.WriteLine("init(): Services is running ...");
            return true;
        }

        /// <summary>
        /// Runs on the caller's thread until IsStopped becomes true, through StopFlag or the base
        /// class. The flag is checked once per three-second heartbeat cycle.
        /// </summary>
        public override bool start()
        {
            base.start();
            Console.Out.WriteLine(Assembly.GetExecutingAssembly().FullName + ": start() is called.");

            while (!this.IsStopped)
            {
                try
                {
                    this.DCIProcessLife.onHeartBeating();
                }
                catch (Exception e)
                {
                    // A failed heartbeat is only logged at level 5, and the loop goes on.
                    log(5, "Intertimer_Tick(): DCIProcessLife.onHeartBeating(): is failed.\n" + e);
                }
                Thread.Sleep(3000);
            }
            Console.Out.WriteLine("EntryPoint.Intertimer_Tick(): down.");

            return true;
        }

        /// <summary>
        /// Reached through StreamLoop.StopFlag from the admin form; setting it to true ends the
        /// loop in start.
        /// </summary>
        public bool StopFlag { set { this.IsStopped = value; } }
        public override void stop()
        {
            // m_IsDisposed makes a second call return at once, so each module is stopped once, and
            // all of them before base.stop.
            if (m_IsDisposed) return;
            m_IsDisposed = true;
            if (m_stream_loop != null) m_stream_loop.stop();
            if (m_capture_loop != null) m_capture_loop.stop();
            if (m_rec_loop != null) m_rec_loop.onExit();
            base.stop();
        }
        #endregion

        private int readText(string sDListFilePathname, string[,] connInfo)
        {
            int iconnInfoLen = 0;

            StreamReader rs = new StreamReader(sDListFilePathname);
            try
            {
                for (int i = 0; i < 160; i++)
                {
                    string readLine = rs.ReadLine();
                    if (!(string.IsNullOrEmpty(readLine)))
                    {
                        string[] tokens = readLine.Split(new char[] { ',' }, 2);
                        connInfo[i, 0] = tokens[0];   //device_id
                        connInfo[i, 1] = tokens[1];   //stream_url
                        iconnInfoLen++;
                    }
                    else
                    {
                        connInfo[i, 1] = connInfo[i, 0] = "";
                    }
                }
            }
            finally
            {
                rs.Close();
                rs.Dispose();
            }
            return iconnInfoLen;
        }

        /// <summary>
        /// Appends a line for each new camera ID in an "&amp;"-separated list and returns the lines
        /// written. dlist.txt is first copied to dlist.bak. IDs already in the file are skipped,
        /// and an error marker from any lookup rolls the whole call back after the loop. Any
        /// exception is printed, and the lines collected so far are returned.
        /// </summary>
        private List<string> addStreamToDListFile(string sStreamIDList, string sChannelType)
        {
            List<string> lsAddedLines = new List<string>();
            try
            {
                // Empty pieces are dropped, so "c1&&c2" gives two IDs. At most 50 pieces are made,
                // the last keeping any remainder.
                string[] scidlist = sStreamIDList.Split(new char[] { '&' }, 50, StringSplitOptions.RemoveEmptyEntries);

                if (File.Exists(m_SeqFileFoldername + "dlist.txt"))
                {
                    File.Copy(m_SeqFileFoldername + "dlist.txt", m_SeqFileFoldername + "dlist.bak", true);
                }
                else
                {
                    // With no dlist.txt yet, rolling back leaves no file, not an older backup.
                    File.Delete(m_SeqFileFoldername + "dlist.bak");
                }

                string[,] connInfo = new string[160, 2];
                // The first request finds no dlist.txt yet, and every ID is then new.
                if (File.Exists(m_SeqFileFoldername + "dlist.txt"))
                    readText(m_SeqFileFoldername + "dlist.txt", connInfo);

                int iError = 0;
                //check this for repeated streaming request
                for (int i = 0; i < scidlist.Length; i++)
                {
                    bool binDList = false;
                    // IDs written earlier in this same call are not in connInfo, so an ID given
                    // twice in one request is looked up and written twice.
                    for (int j = 0; j < 160; j++)
                    {
                        if (scidlist[i] == connInfo[j, 0])
                        {
                            binDList = true;
                            break;
                        }
                    }

                    if (!binDList)
                    {
                        string sDListLine = getDListLineWithStreamID(scidlist[i], sChannelType);
                        if (!string.IsNullOrEmpty(sDListLine))
                        {
                            // The file is reopened in append mode for each ID, so every line is on
                            // disk before the next lookup.
                            using (StreamWriter sw = new StreamWriter(m_SeqFileFoldername + "dlist.txt", true))
                            {
                                // After an error, later IDs are still written; the rollback below
                                // discards them.
                                if (sDListLine.StartsWith("Error"))
                                    iError = 2;
                                else
                                {
                                    sw.WriteLine(sDListLine);
                                    lsAddedLines.Add(sDListLine);
                                }
                            }
                        }
                    }
                }
                if (iError != 0)
                {
                    // The lines written before the error are gone from the file, so none is returned.
                    lsAddedLines.Clear();
                    File.Delete(m_SeqFileFoldername + "dlist.txt");
                    //copy dlist.bak to dlist.txt
                    if (File.Exists(m_SeqFileFoldername + "dlist.bak"))
                        File.Move(m_SeqFileFoldername + "dlist.bak", m_SeqFileFoldername + "dlist.txt");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.StackTrace);
            }

            return lsAddedLines;
        }

        /// <summary>
        /// Builds "ID,MRL", the format readText splits; an empty MRL gives null, so the caller
        /// writes nothing.
        /// </summary>
        private string getDListLineWithStreamID(string sStreamID, string sChannelType)
        {
            string mrl;

            mrl = getMRL(sStreamID, sChannelType);
            if (string.IsNullOrEmpty(mrl))
                return null;
            // An error marker is handed on as it is, so the caller sees it and rolls back.
            if (mrl.StartsWith("Error"))
                return mrl;

            return sStreamID + "," + mrl;
        }

        /// <summary>
        /// Resolves a camera in two queries. The first maps CAM_ID to its device serial, whose
        /// prefix picks the DVR or IP-camera query; the second gives the address and login for the
        /// RTSP URL. A null result or an empty table returns the error marker instead of throwing.
        /// </summary>
        private string getMRL(string sStreamID, string sChannelType)
        {
            string s_sql = Arguments.unicode2psn;
            string device_psn = "";
            Spring.Context.IApplicationContext ctx = Spring.Context.Support.ContextRegistry.GetContext();
            IDCIDBAccess dbf = ctx.GetObject("IDCIDBAccess", new Object[] { m_idcic.DBConnInfoMap["SMP"] }) as IDCIDBAccess;
            dbf.clearParameters();
            dbf.addParameter("CAM_ID", DbType.String, sStreamID);
            DataSet ds1 = dbf.executeQuery(s_sql, null);
            if (ds1 == null)
            {
                return "Error: check camera id";
            }
            ds1.Tables[0].TableName = "mrls";
            DataTable dt1 = ds1.Tables[0];
            if (dt1.Rows.Count == 0)
            {
                return "Error: check camera id";
            }
            device_psn = dt1.Rows[0]["CAM_DEVICE_P_SN"].ToString();
            // Only the "T001" prefix selects the DVR query; the same test later picks the URL
            // shape.
            if (device_psn.StartsWith("T001"))
            {
                //dvr
                s_sql = Arguments.unicode2mrl_for_dvr;
            }
            else
            {
                //IP_CAMERA: T003, T004 and every other prefix
                s_sql = Arguments.unicode2mrl_for_ipc;
            }
            ds1 = dbf.executeQuery(s_sql, null);
            if (ds1 == null || ds1.Tables[0].Rows.Count == 0)
            {
                return "Error: check camera id";
            }
            dt1 = ds1.Tables[0];
            if (device_psn.StartsWith("T001"))
            {
                // DVR URLs carry the channel number from the row: channel 3 with type "main" ends
                // in "/h264/ch3/main". IP-camera URLs always use ch1.
                return "rtsp://" + dt1.Rows[0]["DVR_USER_NAME"].ToString() + ":" + dt1.Rows[0]["DVR_PASSWORD"].ToString()
                    + "@" + dt1.Rows[0]["DVR_IP"].ToString() + "/h264/ch" + dt1.Rows[0]["CONNECT_CHANNEL_NO"].ToString()
                    + "/" + sChannelType;
            }
            else
            {
                return "rtsp://" + dt1.Rows[0]["IP_CAMERA_USER_NAME"].ToString() + ":" + dt1.Rows[0]["IP_CAMERA_PASSWORD"].ToString() + "@"
                    + dt1.Rows[0]["IP_CAMERA_ADDRESS"].ToString() + "/h264/ch1/" + sChannelType;
            }

        }

        /// <summary>
        /// Requires the sequence module: m_capture_loop is null when IsSequenceModuleEnabled was
        /// not "1".
        /// </summary>
        public byte[] getCurrentPic(string sMonitorID, string sChannelType)
        {
            return m_capture_loop.getCurrentPic(sMonitorID, sChannelType);
        }
    }
}
