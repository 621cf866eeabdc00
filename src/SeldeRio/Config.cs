/*
 * Service settings read and written as XML through ConfigXml; every public field becomes an
 * element, and a field missing from the file keeps the default set here.
 */
using GALVOTO.WELVAVIO.Utilities;

namespace SeldeRio
{
    /// <summary>
    /// Параметры приложения
    /// </summary>
    public class Config: ConfigXml
    {
        public Logger Logger = new Logger();
        public int PmsPort = 5199;
        public int MaxConnections = 100;
        public int ShowErrorsTimeout = 30;
        public string DbType = "";
        public string ConnectionString = "";
        public string Driver="";
        public string Host = "";
        public string Database = "";
        public string User = "";
        public string Pass = "";
        public int DaysToKeepTrans = 400;
        public string EgaisTxt = "EGAIS";
        public string ServiceInitErr = "Service initialisation failed";
        public string UnknownDbErr = "Unknown DB type";
        public string ExciseCodeExistsErr = "Excise Code already exists";
        public string ExciseCodeNotExistsErr = "Excise Code does't exists";

        public void Verify()
        {
            // Out-of-range values are replaced rather than rejected: port 80 becomes 5199 and a
            // timeout of 500 becomes 300.
            if (PmsPort < 1024 || PmsPort > 65535)
                PmsPort = 5199;
            if (ShowErrorsTimeout < 0)
                ShowErrorsTimeout = 0;
            if (ShowErrorsTimeout > 300)
                ShowErrorsTimeout = 300;
            if (DaysToKeepTrans < 1)
                DaysToKeepTrans = 1;
        }

        public Config Clone()
        {
            // The copy is shallow, so it shares the Logger object with the original.
            return (Config)MemberwiseClone();
        }
    }
}
