// Stand-in for the maker's service framework (DCI), which the host DDSCore loads the module with:
// only the members the module calls, doing their work plainly. It is not the maker's code.
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml;
using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.itf
{
    public interface IDCILog
    {
        void log(int level, string message);
    }

    public interface IDCIConfiguration
    {
        /// <summary>The host's global parameters, a Dictionary&lt;string, object&gt;.</summary>
        IDictionary<string, object> GlobalParamMap { get; }
        IDictionary<string, string> DBConnInfoMap { get; }
        /// <summary>0 when the parameter equals value, whenMissing when the key is absent.</summary>
        int compareGlobalParam<T>(string key, T value, int whenMissing) where T : IComparable<T>;
    }
}

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.impl
{
    public class DCIConfiguration : IDCIConfiguration
    {
        public IDictionary<string, object> GlobalParamMap { get; } = new Dictionary<string, object>();
        public IDictionary<string, string> DBConnInfoMap { get; } = new Dictionary<string, string>();

        public int compareGlobalParam<T>(string key, T value, int whenMissing) where T : IComparable<T>
        {
            object o;
            if (!GlobalParamMap.TryGetValue(key, out o)) return whenMissing;
            return ((T)Convert.ChangeType(o, typeof(T))).CompareTo(value);
        }
    }

    /// <summary>Tells the host that the service is alive.</summary>
    public class DCIProcessLife
    {
        public DateTime LastHeartBeat { get; private set; }
        public void onHeartBeating() { LastHeartBeat = DateTime.Now; }
    }

    public abstract class DCIApplicationBase
    {
        protected IDCIConfiguration m_idcic;
        protected IDCILog m_idcil;
        protected bool m_IsDisposed;

        protected DCIApplicationBase(IDCIConfiguration idcic, IDCILog idcil)
        {
            m_idcic = idcic;
            m_idcil = idcil;
            DCIProcessLife = new DCIProcessLife();
        }

        public DCIProcessLife DCIProcessLife { get; private set; }
        public volatile bool IsStopped;

        public virtual bool init() { return true; }
        public virtual bool start() { return true; }
        public virtual void stop() { IsStopped = true; }

        public void log(int level, string message)
        {
            if (m_idcil != null) m_idcil.log(level, message);
        }
    }
}

namespace vs.com.dalbero.quabenex.telrerel.dci.ped.itf
{
    public interface IDCIDBAccess
    {
        void clearParameters();
        void addParameter(string name, DbType type, object value);
        DataSet executeQuery(string sql, object[] args);
    }
}

namespace vs.com.dalbero.gdsbg.easbu.dci.ped.util
{
    public class XMLReaderHelper
    {
        private XmlDocument m_doc = new XmlDocument();

        public XMLReaderHelper(string sPathname, string sRootTag)
        {
            m_doc.Load(sPathname);
        }

        public int getNumberOfSubTag(string xpath)
        {
            return m_doc.SelectNodes(xpath).Count;
        }

        /// <summary>The attribute of the index-th node at xpath; the module passes no sub-tag.</summary>
        public string getSingleAttributeValue(string xpath, int index, string sSubTag, string attribute)
        {
            XmlNode n = m_doc.SelectNodes(xpath)[index];
            XmlAttribute a = n == null ? null : n.Attributes[attribute];
            return a == null ? null : a.Value;
        }
    }
}
