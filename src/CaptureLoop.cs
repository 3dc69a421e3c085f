/*
 * Runs a set of stream capturers, each a Capturer keyed by a stream ID, and keeps still images of
 * them. At construction, reset reads main.xml for the save path and the history and loop settings,
 * loads capturers from the loop file and from dlist.txt, and starts a refresh timer when
 * loop_enabled is 1. Each tick reloads the loop file if its write time changed, has every capturer
 * write a JPEG snapshot, and copies each snapshot into a per-stream history folder trimmed to a
 * maximum count. getCurrentPic returns a capturer's current frame behind an image header. m_lscpt
 * and m_lsppCapturerItem are parallel lists, index for index, guarded by m_oRefreshLock.
 */
using System;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Drawing.Imaging;
using vs.com.dalbero.gdsbg.easbu.dci.ped.util;
using vs.com.galretro.pam.nivs.ui;

namespace vs.com.galretro.pam.nivs
{
    class CapLoop
    {
        /// <summary>
        /// stop() sets this under the refresh lock, so a timer tick already queued sees it and
        /// returns without doing work.
        /// </summary>
        bool m_IsStopped = false;
        object m_oTimerLock_ssf = new object();
        Timer m_tmrAutoClose_ssf;
        /// <summary>
        /// Time the snapshot form was opened; the auto-close timer measures the form's age from it.
        /// </summary>
        DateTime m_dtStillOpened_ssf = default(DateTime);
        SnapshotForm m_ssf = null;

        ImageFileMaker m_ifm;
        List<Capturer> m_lscpt = new List<Capturer>();
        int m_FPS;
        int m_QueueLength;

        string m_sWorkDir;

        /// <summary>
        /// DateTime format for kept history files; $(filename) is replaced by the stream ID.
        /// </summary>
        string m_sLoop_Kept_File_Format = "$(filename)_yyyyMMdd_HHmmss_ff";
        /// <summary>
        /// At 0 or less no history copies are made, though snapshots are still taken.
        /// </summary>
        int m_Loop_Kept_Max_File = 0;
        string m_sLoop_Save_Path = "";
        string m_sLoop_config_file = "";
        bool m_Is_Loop_refresh_enabled = false;
        /// <summary>
        /// Multiplied by 100 to give the timer period in milliseconds.
        /// </summary>
        int m_Loop_run_delay = 30;// 3 seconds.

        EntryPoint m_ep;
        Timer m_tmrRefreshLoopList;
        object m_oRefreshLock = new object();
        /// <summary>
        /// Write time of the loop file at its last full read; readLoopFile reloads only when the
        /// file's time differs from it.
        /// </summary>
        DateTime m_dtLoopFileLastWriteTime = default(DateTime);
        List<ParamPair> m_lsppCapturerItem = new List<ParamPair>();
        /// <summary>
        /// IDs loaded from dlist.txt; their capturers survive loop file reloads.
        /// </summary>
        List<string> m_lsDListID = new List<string>();

        public CapLoop(EntryPoint ep, string sWorkDir, int FPS, int QueueLength)
        {
            m_ep = ep;
            m_sWorkDir = sWorkDir;
            m_FPS = FPS;
            m_QueueLength = QueueLength;

            // The timer is created stopped. Once started, the callback halts the timer while it
            // checks, closes the form when it has been open over 25 seconds, and re-arms itself
            // every 2000 ms. The close runs through Invoke on the form's own thread, and m_ssf is
            // cleared there.
            m_tmrAutoClose_ssf = new Timer(new TimerCallback((o) =>
            {
                m_tmrAutoClose_ssf.Change(Timeout.Infinite, Timeout.Infinite);
                lock (m_oTimerLock_ssf)
                {
                    if (m_ssf != null && (DateTime.Now.Subtract(m_dtStillOpened_ssf).TotalSeconds > 25))
                    {
                        m_dtStillOpened_ssf = default(DateTime);
                        m_ssf.Invoke(new StreamForm.InvokeDelegateVoid(() =>
                        {
                            m_ssf.Close();
                            m_ssf = null;
                        })); 
                    }
                }
                m_tmrAutoClose_ssf.Change(2000, 2000);
            }), null, Timeout.Infinite, Timeout.Infinite);
            m_ifm=new ImageFileMaker(ImageType.SUB);
            // reset needs the work directory and queue length set first, because capturers are
            // built from them.
            reset();
        }

        public void stop()
        {
            // The refresh lock waits for a running refresh and keeps getCurrentPic off the lists
            // while they are cleared.
            lock (m_oRefreshLock)
            {
                m_IsStopped = true;
                if (m_tmrRefreshLoopList != null)
                {
                    m_tmrRefreshLoopList.Dispose();
                    m_tmrRefreshLoopList = null;
                }
                stop_capturers();
            }
        }


        /// <summary>
        /// Finds the capturer by ID, copies its latest frame, and returns m_ifm's image data, made
        /// of a header followed by the frame bytes. Returns null when no capturer has that ID.
        /// m_ifm is shared by all calls, so the work stays inside the lock.
        /// </summary>
        public byte[] getCurrentPic(string sMonitorID, string sChannelType)
        {
            int index;
            byte[] buffer;
            lock (m_oRefreshLock)
            {
                index = getindexOfStreamItem(sMonitorID);
                if (index > -1)
                {
                    // capture returns the capturer's own reused buffer, not a copy.
                    buffer = m_lscpt[index].capture();
                    m_ifm.addHeader(m_sWorkDir, true);
                    m_ifm.append(buffer, buffer.Length);
                    return m_ifm.ImageData;
                }
            }
            return null;
        }

        /// <summary>
        /// Rebuilds everything from configuration. Capturers are stopped first, main.xml settings
        /// are read in file order, and then the loop file and dlist.txt are loaded. Without
        /// main.xml only dlist.txt is read and no timer starts.
        /// </summary>
        void reset()
        {
            Console.Clear();
            stop_capturers();
            Console.Clear();

            m_sLoop_Save_Path = m_sWorkDir;
            if (File.Exists(m_sWorkDir + "main.xml"))
            {
                XMLReaderHelper xrh=new XMLReaderHelper(m_sWorkDir + "main.xml", null);
                for (int x = 0; x < xrh.getNumberOfSubTag("//data/global_params/item"); x++)
                {
                    string v = xrh.getSingleAttributeValue("//data/global_params/item", x, null, "value");
                    string k = xrh.getSingleAttributeValue("//data/global_params/item", x, null, "key");
                    switch (k)
                    {
                        case "loop_kept_max_file":
                            // A value that is not an integer throws and ends the reset.
                            m_Loop_Kept_Max_File = int.Parse(v);
                            break;
                        case "loop_kept_filename_format":
                            m_sLoop_Kept_File_Format = v;
                            break;
                        case "save_path":
                            // A value with no ':' (no drive) is taken as relative to the work
                            // directory. With v = snaps it becomes the full path of the work
                            // directory plus snaps.
                            if (v.IndexOf(':')==-1)
                                m_sLoop_Save_Path = Path.GetFullPath(m_sWorkDir + v);
                            else
                                m_sLoop_Save_Path = v; 
                            // File and folder names are appended to the save path, so it ends in a
                            // separator.
                            if (!m_sLoop_Save_Path.EndsWith("/") && !m_sLoop_Save_Path.EndsWith("\\"))
                                m_sLoop_Save_Path += Path.DirectorySeparatorChar;
                            if (!Directory.Exists(m_sLoop_Save_Path)) Directory.CreateDirectory(m_sLoop_Save_Path);
                            break;
                        case "loop_config_file":
                            m_sLoop_config_file = v;
                            break;
                        case "loop_enabled":
                            if (v == "1") m_Is_Loop_refresh_enabled = true;
                            break;
                        case "loop_run_delay":
                            m_Loop_run_delay = int.Parse(v);
                            break;
                    }
                }
                // This runs after save_path is known, since each Capturer gets m_sLoop_Save_Path
                // as its snapshot folder. With no loop_config_file key the path is the work
                // directory itself, which File.Exists does not report as a file, so nothing loads.
                readLoopFile(m_sWorkDir + m_sLoop_config_file);
                // Every history subdirectory is deleted at startup, so kept snapshots do not
                // survive a reset; with no save_path of its own the work directory is left as it is.
                string[] subdir = Directory.GetDirectories(m_sLoop_Save_Path,"*",SearchOption.TopDirectoryOnly);
                if (Path.GetFullPath(m_sLoop_Save_Path) != Path.GetFullPath(m_sWorkDir))
                    foreach (string d in subdir)
                        Directory.Delete(d, true);
                if (m_Is_Loop_refresh_enabled)
                {
                    if (m_tmrRefreshLoopList != null) m_tmrRefreshLoopList.Dispose();
                    // The first tick comes after 3000 ms; each tick then re-arms with the
                    // loop_run_delay period.
                    m_tmrRefreshLoopList = new Timer(new TimerCallback(onTimerRefreshLoopFile), null, 3000, 3000);
                }
            }
            // This runs even without main.xml; its capturers go straight into the live lists.
            readDListFile(m_sWorkDir + "dlist.txt");

        }

        void onTimerRefreshLoopFile(object oValue)
        {
            // The work runs under the refresh lock, so stop() waits for it to finish.
            lock (m_oRefreshLock)
            {
                if (m_IsStopped) return;
                // The timer is halted during the work so that a slow run does not start again
                // before it finishes; a failed run is reported and the timer started again.
                m_tmrRefreshLoopList.Change(Timeout.Infinite, Timeout.Infinite);
                try
                {
                    readLoopFile(m_sWorkDir + m_sLoop_config_file);
                    int count=snapshotItems();
                    Console.WriteLine("onTimerRefreshLoopFile(): snapshotItems({1}): time = {0}", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss,fff"), count );
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.StackTrace);
                }
                // With the default delay of 30 the period is 3000 ms; a value of 50 gives 5000 ms.
                m_tmrRefreshLoopList.Change(m_Loop_run_delay * 100, m_Loop_run_delay*100);
            }
        }

        /// <summary>
        /// Returns the number of capturers visited. That count includes capturers that are not
        /// capturing, whose snapshot call does nothing.
        /// </summary>
        int snapshotItems()
        {
            int count = 0;
            foreach (Capturer ct in m_lscpt)
            {
                count++;
                ct.snapshot();

                if (m_Loop_Kept_Max_File > 0)
                {
                    // A capturer whose copy fails, for example with no snapshot yet, is reported
                    // and the others are still copied.
                    try
                    {
                        // Each stream keeps its history in a folder named by its ID under the save
                        // path.
                        string sPath = m_sLoop_Save_Path + ct.m_sStreamID + '/';
                        if (!Directory.Exists(sPath)) Directory.CreateDirectory(sPath);
                        // The ID is put in after the date is formatted, so its letters stay as they are.
                        string sFile = DateTime.Now.ToString(m_sLoop_Kept_File_Format.Replace("$(filename)", "\"$(filename)\"")).Replace("$(filename)", ct.m_sStreamID) + ".jpg";
                        // The source is the JPEG that Capturer.snapshot writes to the save path,
                        // named by the ID plus .jpg. File.Copy does not overwrite, so a target
                        // name already present throws into the catch.
                        File.Copy(m_sLoop_Save_Path + ct.m_sStreamID + ".jpg", sPath + sFile);
                        string[] sKeptFiles=Directory.GetFiles(sPath, "*");
                        // Sorted oldest first by write time, so the loop deletes the earliest
                        // files: with a maximum of 5 and 7 files, indexes 0 and 1 are deleted.
                        Array.Sort(sKeptFiles, new CompareFileByDate());
                        for (int j = 0; j < sKeptFiles.Length - m_Loop_Kept_Max_File; j++) File.Delete(sKeptFiles[j]);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.StackTrace);
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Stops every capturer and empties both parallel lists and the dlist ID list, leaving no
        /// stream running.
        /// </summary>
        void stop_capturers()
        {
            for (int s = 0; s < m_lscpt.Count; s++)
            {
                m_lscpt[s].stop();
            }
            m_lscpt.Clear();
            m_lsppCapturerItem.Clear();
            m_lsDListID.Clear();
        }

        void readLoopFile(string sFilePath)
        {

            if (File.Exists(sFilePath))
            {
            if (new FileInfo(sFilePath).LastWriteTime != m_dtLoopFileLastWriteTime){

            // When called from the timer this lock is already held; C# lock is reentrant on the
            // same thread, so the call does not block.
            lock (m_oRefreshLock)
            {
                StreamReader sr = null;
                try
                {
                    List<ParamPair> lsppTmp = new List<ParamPair>();
                    List<Capturer> lscptTmp = new List<Capturer>();

                    sr = new StreamReader(sFilePath);
                    while (!sr.EndOfStream)
                    {
                        string sLine = sr.ReadLine();
                        if (string.IsNullOrEmpty(sLine) || sLine.StartsWith("#")) continue;

                        string[] tokens = sLine.Split(new char[] { ',' }, 2, StringSplitOptions.RemoveEmptyEntries);
                        // A line of commas alone is skipped like one with no '=', so a reload
                        // never stops half done.
                        if (tokens.Length == 0) continue;
                        int index = tokens[0].IndexOf('=');
                        if (index == -1) continue;

                        string sKey = tokens[0].Substring(0, index);
                        string sValue = "rtsp://" + tokens[0].Substring(index + 1);
                        // Only the old lists are searched, so a key repeated in the file gets a
                        // second capturer.
                        index = getindexOfStreamItem(sKey); // find match
                        if (index < 0)
                        {
                            addCaptureItem(sKey, sValue, lsppTmp, lscptTmp);
                        }
                        else
                        {
                            lsppTmp.Add(m_lsppCapturerItem[index]);
                            m_lsppCapturerItem[index] = null;

                            lscptTmp.Add(m_lscpt[index]);
                            m_lscpt[index] = null;
                        }
                    }
                    // Capturers from dlist.txt are not in the loop file and are kept as they are.
                    for (int i = 0; i < m_lscpt.Count; i++)
                    {
                        if (m_lscpt[i] != null && m_lsDListID.Contains(m_lsppCapturerItem[i].id))
                        {
                            lsppTmp.Add(m_lsppCapturerItem[i]);
                            lscptTmp.Add(m_lscpt[i]);
                            m_lscpt[i] = null;
                        }
                    }
                    // Capturers still in the old list were dropped from the file and are stopped
                    // here.
                    foreach (Capturer c in m_lscpt)
                    {
                        if (c != null) c.stop();
                    }
                    m_lsppCapturerItem=lsppTmp;
                    m_lscpt=lscptTmp;
                    // Recorded only after a full read, so a failed read is tried again on the next
                    // tick.
                    m_dtLoopFileLastWriteTime=new FileInfo(sFilePath).LastWriteTime;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.StackTrace);
                    // Rethrown: the timer handler catches it, while during reset it propagates out
                    // of the constructor.
                    throw;
                }
                finally
                {
                    if (sr != null) { sr.Close(); sr.Dispose(); } sr = null;
                }

            }

            }
            }
        }

        void readDListFile(string sFilePath) 
        {
            if (File.Exists(sFilePath))
            {
                StreamReader sr = null;
                try
                {
                    sr = new StreamReader(sFilePath);
                    while (!sr.EndOfStream)
                    {
                        string sLine = sr.ReadLine();
                        if (string.IsNullOrEmpty(sLine) || sLine.StartsWith("#")) continue;
                        string[] tokens = sLine.Split(new char[] { ',' }, 2, StringSplitOptions.RemoveEmptyEntries);
                        // A line with no comma leaves only one element, so reading tokens[1] throws
                        // an exception.
                        addCaptureItem(tokens[0], tokens[1], null, null);
                        m_lsDListID.Add(tokens[0]);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.StackTrace);
                    throw;
                }
                finally
                {
                    if (sr != null) { sr.Close(); sr.Dispose(); } sr = null;
                }
            }
        }

        /// <summary>
        /// Null list arguments mean the live lists. Each Capturer gets buffering 0, which Capturer
        /// raises to 800, and no audio codec. It also gets the save path as its snapshot folder,
        /// and it starts playing as soon as it is built.
        /// </summary>
        void addCaptureItem(string sStreamID, string sMRL,
            List<ParamPair> lsppCapturerItem, List<Capturer> lscpt)
        {
            if (lsppCapturerItem==null) lsppCapturerItem = m_lsppCapturerItem;
            if (lscpt==null) lscpt = m_lscpt;
            lsppCapturerItem.Add(new ParamPair(sStreamID, sMRL));
            lscpt.Add(new Capturer(sStreamID, 0, "", sMRL, m_sLoop_Save_Path, m_QueueLength));
        }

        /// <summary>
        /// Linear search over the parallel lists that returns -1 when no ID matches. Null slots,
        /// left while readLoopFile moves entries across, are skipped.
        /// </summary>
        int getindexOfStreamItem(string sStreamID)
        {
            for (int i = 0; i < m_lscpt.Count; i++)
            {
                if (m_lsppCapturerItem[i] != null && m_lsppCapturerItem[i].id == sStreamID)
                {
                    return i;
                }
            }
            return -1;
        }
    }


    /// <summary>
    /// Orders file paths by last write time, oldest first, for trimming the history folders.
    /// </summary>
    class CompareFileByDate : IComparer
    {
        int System.Collections.IComparer.Compare(Object a, Object b)
        {
            FileInfo ai = new FileInfo((string)a), bi = new FileInfo((string)b);

            DateTime dta = ai.LastWriteTime,
                     dtb = bi.LastWriteTime;
            return DateTime.Compare(dta, dtb);
        }

    }

    class ParamPair
    {
        public string id, url;
        public ParamPair(string _id, string _url)
        {
            id = _id; url = _url;
        }
    }
}
