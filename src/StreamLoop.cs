/*
 * Runs the live streams. reset reads groups of four lines from dlist.txt in the work folder and
 * starts one Stream per group, each created in its own application domain. An optional admin form
 * runs on its own STA thread. Domains, work items, streams and parameter pairs are kept in
 * parallel lists that stop_streams empties together, and stop closes the form after the streams
 * are gone.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using vs.com.galretro.pam.nivs.itf;
using vs.com.galretro.pam.nivs.ui;

namespace vs.com.galretro.pam.nivs
{
    //delagate thread.
    public class StreamLoop
    {
        private StreamForm m_sf;
        private Thread m_thdStreamForm;

        private int m_FPS;
        private int m_QueueLength;

        private string m_sWorkDir;

        private EntryPoint m_ep;

        /// <summary>
        /// m_lsstm and m_lsiivrwi hold the same objects; item i of m_lsiivrwi belongs to domain i
        /// of m_lsadWorkItem, the index stop_streams unloads by.
        /// </summary>
        public List<Stream> m_lsstm = new List<Stream>();
        private List<IiVRWorkItem> m_lsiivrwi = new List<IiVRWorkItem>();
        private List<AppDomain> m_lsadWorkItem = new List<AppDomain>();
        /// <summary>
        /// Gets an entry for every requested stream, including those that failed to start.
        /// </summary>
        private List<ParamPair> m_lsppStreamItem = new List<ParamPair>();

        public StreamLoop(EntryPoint ep, string sWorkDir, bool Is_show_admin_gui)
        {
            m_ep = ep;

            m_sWorkDir = sWorkDir;
            // Streams are loaded and started before the form thread exists; an exception from
            // reset ends the constructor.
            reset();

            Thread.Sleep(3000);

            if (Is_show_admin_gui)
            {
                // The form gets a single-threaded apartment and its own message loop;
                // Application.Run returns when the form closes.
                m_thdStreamForm = new Thread(delegate()
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    m_sf = new StreamForm(this);

                    Application.Run(m_sf);
                });
                m_thdStreamForm.Name = "StreamForm";
                m_thdStreamForm.ApartmentState = ApartmentState.STA;
                m_thdStreamForm.Start();
            }
        }

        public void addStreamItem(string sStreamID, string sStreamName, string sFileListEach, string sVLCArgEach)
        {
            m_lsppStreamItem.Add(new ParamPair(sStreamID, sFileListEach));
            try
            {
                AppDomainSetup ads = new AppDomainSetup();
                ads.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
                // The new domain shares the host's base directory and configuration file, so it
                // can load this assembly.
                ads.ConfigurationFile = "DDSCore.exe.config";

                System.Security.Policy.Evidence ev = new System.Security.Policy.Evidence(AppDomain.CurrentDomain.Evidence);
                AppDomain aditem = AppDomain.CreateDomain(string.Empty, ev, ads);

                // Domains and work items are kept in separate lists that share an index; a stream
                // whose construction throws has its domain removed and unloaded below.
                m_lsadWorkItem.Add(aditem);
                try
                {
                    // Builds the Stream inside the new domain and returns a proxy; the cast to
                    // Stream works because Stream derives from MarshalByRefObject.
                    IiVRWorkItem iivrItem = (IiVRWorkItem)aditem.CreateInstanceAndUnwrap("PAMModule_niVideoServer"
                        , "vs.com.galretro.pam.nivs.Stream"
                        , false
                        , System.Reflection.BindingFlags.Default
                        , null
                        , new Object[] { sStreamID, sStreamName, sFileListEach, sVLCArgEach }
                        , System.Globalization.CultureInfo.CurrentCulture
                        , null
                        , ev);
                    m_lsstm.Add((Stream)iivrItem);

                    m_lsiivrwi.Add(iivrItem);

                    iivrItem.init();
                    iivrItem.start();
                }
                catch (Exception e)
                {
                    Console.WriteLine("addStreamItem(" + sStreamID + "): " + e);
                    // The domain is unloaded only when no work item was recorded for it. If init
                    // or start failed after the item was added, both stay in the lists.
                    if (m_lsiivrwi.Count < m_lsadWorkItem.Count)
                    {
                        m_lsadWorkItem.Remove(aditem);
                        AppDomain.Unload(aditem);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("addStreamItem(" + sStreamID + "): " + e);
            }
        }

        /// <summary>
        /// An out-of-range index gives null rather than throwing.
        /// </summary>
        public IiVRWorkItem getIiVRWorkItem(int Idx)
        {
            if (Idx < 0 || Idx >= m_lsiivrwi.Count)
                return null;
            return m_lsiivrwi[Idx];
        }

        public void reset()
        {
            Console.Clear();
            stop_streams();
            Console.Clear();

            if (File.Exists(m_sWorkDir + @"dlist.txt"))
            {
                StreamReader sr = null;
                try
                {
                    sr = new StreamReader(m_sWorkDir + @"dlist.txt", Encoding.UTF8);
                    string[] asToken = new string[4];
                    int XIdx = 0;

                    // Blank lines and lines starting with # are skipped. The rest fill ID, name,
                    // file list and VLC arguments in that order, and an incomplete group at the
                    // end is ignored. Streams start one second apart.
                    while (!sr.EndOfStream)
                    {
                        string l = sr.ReadLine().Trim();
                        if (string.IsNullOrEmpty(l) || l.StartsWith("#"))
                            continue;

                        asToken[XIdx++] = l;
                        if (XIdx == 4)
                        {
                            addStreamItem(asToken[0], asToken[1], asToken[2], asToken[3]);
                            XIdx = 0;
                            Thread.Sleep(1000);
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.StackTrace);
                    // Rethrown so the constructor, and through it EntryPoint.init, sees the
                    // failure.
                    throw;
                }
                finally
                {
                    if (sr != null)
                    {
                        sr.Close();
                        sr.Dispose();
                    }
                    sr = null;
                }
            }
        }

        public bool StopFlag { set { m_ep.StopFlag = value; } }
        public void stop()
        {
            stop_streams();
            if (m_thdStreamForm != null)
            {
                try
                {
                    // Waits for the UI thread to show the form, so that Close reaches it.
                    while (m_thdStreamForm.IsAlive && (m_sf == null || !m_sf.IsHandleCreated))
                        Thread.Sleep(100);
                    if (m_sf != null)
                        m_sf.Close();
                    // Returns once Application.Run ends after the form has closed.
                    m_thdStreamForm.Join();
                }
                catch (ThreadAbortException e)
                {
                }
                m_thdStreamForm = null;
            }
        }

        private void stop_streams()
        {
            for (int i = 0; i < m_lsiivrwi.Count; i++)
            {
                m_lsiivrwi[i].stop();
                // Unloading is tried up to three times, a second apart; after the third failure
                // the domain stays loaded.
                for (int j = 3; j != 0; j--)
                {
                    try
                    {
                        AppDomain.Unload(m_lsadWorkItem[i]);
                        break;
                    }
                    catch (System.CannotUnloadAppDomainException e)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }
                }
            }
            // The lists are cleared even when some domains could not be unloaded.
            m_lsstm.Clear();
            m_lsiivrwi.Clear();
            m_lsadWorkItem.Clear();
            m_lsppStreamItem.Clear();
        }
    }
}
