// Stand-in for Microsoft's JRO COM library and the Jet engine, which this machine lacks.
// CompactDatabase copies the source database file to the destination; it does not compact.
using System.IO;
using System.Data.Common;

namespace JRO
{
    public interface IJetEngine
    {
        void CompactDatabase(string src, string dest);
    }

    public class JetEngineClass : IJetEngine
    {
        public void CompactDatabase(string src, string dest)
        {
            File.Copy(DataSource(src), DataSource(dest));
        }

        static string DataSource(string cs)
        {
            return (string)new DbConnectionStringBuilder() { ConnectionString = cs }["Data Source"];
        }
    }
}
