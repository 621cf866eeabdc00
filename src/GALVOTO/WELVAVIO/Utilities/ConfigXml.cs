/*
 * Loads and saves settings objects as XML files with XmlSerializer, by default in a file next to
 * the assembly holding this code. Read resolves the path and passes it to ReadOrCreate, which
 * deserializes the file or, when it is missing, writes and returns a default instance. Objects
 * derived from ConfigXml also get a FileSystemWatcher, and its change notifications raise
 * ChangeEvent. Write resolves paths the same way and overwrites the file. LastError and
 * CreateFileIfNotExist are static, so every read and write shares them.
 */
using System.Text;
using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using System.Xml;
using Microsoft.Win32;

namespace GALVOTO.WELVAVIO.Utilities
{
    public class ConfigXml
    {
        public delegate void EventHandler();
        /// <summary>
        /// Raised from the watcher's notification thread, and only on objects returned by
        /// ReadOrCreate, since only those get a watcher.
        /// </summary>
        public event EventHandler ChangeEvent;
        /// <summary>
        /// When false, reading a missing file returns null instead of writing a default one.
        /// </summary>
        public static bool CreateFileIfNotExist = true;
        /// <summary>
        /// Also holds an informational note after a default file is created, so a non-null value
        /// does not by itself mean failure; a later successful read does not clear it.
        /// </summary>
        public static string LastError = null;

        /// <summary>
        /// Any failure, such as malformed XML, yields null and leaves LastError unchanged.
        /// </summary>
        public static object FromXML(Type type, string xml)
        {
            object obj = null;
            try
            {
                var serializer = new XmlSerializer(type);
                var reader = new StringReader(xml);
                obj = serializer.Deserialize(reader);
                reader.Close();
            }
            catch { }
            return obj;
        }

        public static object Read(Type type)
        {
            var file = Path.ChangeExtension(Assembly.GetExecutingAssembly().ManifestModule.FullyQualifiedName, ".xml");
            return ReadOrCreate(type, file);
        }
        public static object Read(Type type, string name)
        {
            string file;
            // A rooted name is used as given and a relative one is joined to the assembly's
            // directory; a name without an extension then gets .xml, so egais becomes egais.xml
            // there.
            if (Path.IsPathRooted(name))
                file = name;
            else
                file = Path.GetDirectoryName(Assembly.GetExecutingAssembly().ManifestModule.FullyQualifiedName) + Path.DirectorySeparatorChar + name;
            if (!Path.HasExtension(file))
                return ReadOrCreate(type, file + ".xml");
            return ReadOrCreate(type, file);
        }
        /// <summary>
        /// Returns null, with the reason in LastError, when the serializer cannot be built or the
        /// file cannot be opened or parsed. A missing directory throws DirectoryNotFoundException,
        /// not FileNotFoundException, so no default file is made in that case.
        /// </summary>
        static object ReadOrCreate(Type type, string file)
        {
            object obj = null;
            TextReader tr = null;
            try
            {
                var serializer = new XmlSerializer(type);
                try
                {
                    tr = new StreamReader(file);
                    obj = serializer.Deserialize(tr);
                    tr.Close();
                }
                catch (Exception ex)
                {
                    obj = null;
                    if (tr != null)
                        tr.Close();
                    // Only a missing file leads to creation; a file that exists but fails to parse
                    // is left as is.
                    if (ex is FileNotFoundException && CreateFileIfNotExist)
                    {
                        // Needs a public parameterless constructor. If writing the file then
                        // fails, the outer catch records the error, but obj already holds the
                        // default instance and is still returned.
                        obj = Activator.CreateInstance(type);
                        var xws = new XmlWriterSettings();
                        xws.Indent = true;
                        xws.NewLineOnAttributes = true;
                        var xw = XmlWriter.Create(file, xws);
                        serializer.Serialize(xw, obj);
                        xw.Close();
                        LastError = string.Format("The new {0} created", file);
                    }
                    else
                        LastError = ex.Message;
                }
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }
            if (obj != null)
            {
                var confObj = obj as ConfigXml;
                if (confObj != null)
                {
                    // Run the file monitor
                    confObj.fsw = new FileSystemWatcher();
                    if (confObj.fsw != null)
                    {
                        confObj.fsw.Path = Path.GetDirectoryName(file);
                        confObj.fsw.Filter = Path.GetFileName(file);
                        confObj.fsw.NotifyFilter = NotifyFilters.LastWrite;
                        confObj.fsw.Changed += new FileSystemEventHandler(confObj.OnChanged);
                        confObj.fsw.EnableRaisingEvents = true;
                    }
                }
            }
            return obj;
        }
        protected FileSystemWatcher fsw;
        protected void OnChanged(object sender, FileSystemEventArgs args)
        {
            if (ChangeEvent != null)
            {
                try
                {
                    // While handlers run, raising is off, so a handler that saves through Write
                    // does not raise the event again. The finally block turns raising back on even
                    // when a handler throws, and that exception is swallowed.
                    fsw.EnableRaisingEvents = false;
                    ChangeEvent();
                }
                catch { }
                finally
                {
                    fsw.EnableRaisingEvents = true;
                }
            }
        }

        /// <summary>
        /// Targets the same file as Read(Type), so settings read, changed and written here
        /// round-trip through one file.
        /// </summary>
        public static void Write(ConfigXml cfg)
        {
            var file = Path.ChangeExtension(Assembly.GetExecutingAssembly().ManifestModule.FullyQualifiedName, ".xml");
            WriteOrCreate(cfg, file);
        }

        public static void Write(ConfigXml cfg, string name)
        {
            string file;
            if (Path.IsPathRooted(name))
                file = name;
            else
                file = Path.GetDirectoryName(Assembly.GetExecutingAssembly().ManifestModule.FullyQualifiedName) + Path.DirectorySeparatorChar + name;
            if (!Path.HasExtension(file))
                WriteOrCreate(cfg, file + ".xml");
            else
                WriteOrCreate(cfg, file);
        }
        /// <summary>
        /// Overwrites the file in full. Serializing with an empty namespace entry leaves out the
        /// default xsi/xsd declarations. A failure is kept in LastError and thrown to the caller.
        /// </summary>
        static void WriteOrCreate(ConfigXml cfg, string file)
        {
            try
            {
                var serializer = new XmlSerializer(cfg.GetType());
                var xws = new XmlWriterSettings();
                xws.Indent = true;
                xws.NewLineOnAttributes = true;
                using (TextWriter tr = new StreamWriter(file, false)) // UTF8
                {
                    var ns = new XmlSerializerNamespaces();
                    ns.Add("", "");
                    serializer.Serialize(tr, cfg, ns);
                    tr.Close();
                }
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                throw;
            }
        }

        /// <summary>
        /// Writes one line per public field and property of obj's runtime type that has a non-null
        /// value, in reflection order, and ends without a newline.
        /// </summary>
        public static string ToString(object obj)
        {
            var s = new StringBuilder();
            System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo("ru-RU");
            foreach (MemberInfo mi in obj.GetType().GetMembers())
            {
                if (mi.MemberType == MemberTypes.Field)
                {
                    var fi = mi as FieldInfo;
                    if (fi.GetValue(obj) != null)
                    {
                        // Primitives print as name = value and everything else, strings included,
                        // as name: value, so a Config gives PmsPort = 5199 but DbType: followed by
                        // its empty string.
                        if (fi.GetValue(obj).GetType().IsPrimitive)
                            s.AppendFormat(ci, "{0} = {1}\n", mi.Name, fi.GetValue(obj).ToString());
                        else
                            s.AppendFormat(ci, "{0}: {1}\n", mi.Name, fi.GetValue(obj).ToString());
                    }
                }
                if (mi.MemberType == MemberTypes.Property)
                {
                    var pi = mi as PropertyInfo;
                    if (pi.GetValue(obj, null) != null)
                        s.AppendFormat(ci, "{0} = {1}\n", mi.Name, pi.GetValue(obj, null).ToString());
                }
            }
            // Drops the trailing newline. With no non-null members the builder is empty, and so is
            // the result.
            if (s.Length > 0)
                s.Length--;
            return s.ToString();
        }
    }
}
