/*
 * Provides a session-based SOAP web service for browsing, uploading, downloading and deleting
 * files under a root directory. A client first calls Login, which stores the user name in the
 * session, and every other web method begins with LoginValidCheck. Client paths go through
 * ResolveUnderRoot, which checks them against the root from GetRootPath. The mutating methods
 * catch exceptions and return either "ok" or the exception message, while the listing methods and
 * GetFile let exceptions propagate.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Configuration;

namespace FileServer
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class Explorer : System.Web.Services.WebService
    {
        [WebMethod(EnableSession = true)]
        public bool Login(string userName, string password)
        {
            // Each line holds a user name and a password separated by one space, so "admin pw1"
            // splits into two parts. Lines with fewer parts are skipped, and parts after the
            // second are ignored.
            string[] users = System.IO.File.ReadAllLines(AppDomain.CurrentDomain.BaseDirectory + "rfsdb.ini");
            for (int i = 0; i < users.Length; i++)
            {
                string line = users[i];
                string[] userPass = line.Split(' ');
                if (userPass.Length > 1 && userPass[0] == userName && userPass[1] == password)
                {
                    Session["Token"] = userName;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Only the presence of the session value is tested, not its content.
        /// </summary>
        void LoginValidCheck()
        {
            if (Session["Token"]==null) throw new Exception("Invalid login token");
        }
        /// <summary>
        /// Returns the absolute path only when it equals the root or lies beneath it, ignoring
        /// case. With root C:\data, C:\data\a.txt passes, but C:\data2\a.txt throws because the
        /// prefix test requires a separator after the root.
        /// </summary>
        private string ResolveUnderRoot(string path)
        {
            // Trailing separators are trimmed so that C:\data\ and C:\data compare equal.
            string root = System.IO.Path.GetFullPath(GetRootPath()).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
            string fullPath = System.IO.Path.GetFullPath(path);
            if (!string.Equals(fullPath.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar), root, StringComparison.OrdinalIgnoreCase)
                && !fullPath.StartsWith(root + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("Access to the path '" + path + "' is denied.");
            }
            return fullPath;
        }
        [WebMethod(EnableSession = true)]
        public string GetRootPath()
        {
            LoginValidCheck();
            string rootPath = ConfigurationManager.AppSettings["RootPath"];
            if (rootPath == null || rootPath == "")
            {
                // For a base directory such as C:\site\app\, GetParent gives C:\site\app because
                // of the trailing separator, and Parent then gives C:\site.
                rootPath = System.IO.Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory).Parent.FullName;
            }
            return rootPath;

        }
        [WebMethod(EnableSession = true)]
        public string[] GetChildDirs(string dir)
        {
            LoginValidCheck();
            return System.IO.Directory.GetDirectories(ResolveUnderRoot(dir));
        }
        [WebMethod(EnableSession = true)]
        public string[] GetChildFiles(string dir)
        {
            LoginValidCheck();
            return System.IO.Directory.GetFiles(ResolveUnderRoot(dir));
        }
        [WebMethod(EnableSession = true)]
        public string DeleteFile(string file)
        {
            LoginValidCheck();
            try
            {
                System.IO.File.Delete(ResolveUnderRoot(file));
                return "ok";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        [WebMethod(EnableSession = true)]
        public string BackupAndDelete(string file)
        {
            LoginValidCheck();
            try
            {
                // The backup name prefixes the file name with the current time as
                // (yyyyMMddHHmmss). Move throws if that name exists or the backup folder is
                // missing, and the message is returned instead.
                string backupFile = AppDomain.CurrentDomain.BaseDirectory + "backup\\(" + DateTime.Now.ToString("yyyyMMddHHmmss") + ")" + System.IO.Path.GetFileName(file);
                System.IO.File.Move(ResolveUnderRoot(file), backupFile);
                return "ok";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        [WebMethod(EnableSession = true)]
        public string TestPermission(string dir)
        {
            LoginValidCheck();
            try
            {
                // Writing and then removing a file checks both write and delete rights; an
                // existing test.txt there is overwritten and then deleted.
                string txtFile = ResolveUnderRoot(dir) + "\\test.txt";
                System.IO.File.WriteAllText(txtFile, "test");
                System.IO.File.Delete(txtFile);
                return "ok";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        [WebMethod(EnableSession = true)]
        public string RemoveFolder(string dir)
        {
            LoginValidCheck();
            try
            {
                // The true argument deletes all contents recursively.
                System.IO.Directory.Delete(ResolveUnderRoot(dir), true);
                return "ok";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        [WebMethod(EnableSession = true)]
        public string CreateFolder(string dir)
        {
            LoginValidCheck();
            try
            {
                System.IO.Directory.CreateDirectory(ResolveUnderRoot(dir));
                return "ok";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        [WebMethod(EnableSession = true)]
        public byte[] GetFile(string fileName)
        {
            LoginValidCheck();
            string fullName = ResolveUnderRoot(fileName);
            System.IO.FileInfo fileInfo = new System.IO.FileInfo(fullName);
            // Files over 2 MiB (2,097,152 bytes) yield an empty array, which callers cannot tell
            // apart from an empty file.
            if (fileInfo.Length > 2 * 1024 * 1024) return new byte[0];
            return System.IO.File.ReadAllBytes(fullName);
        }
        [WebMethod(EnableSession = true)]
        public string Receive(string file, long begin, long len, byte[] data)
        {
            LoginValidCheck();
            try
            {
                string fileFullName = ResolveUnderRoot(file);
                // OpenWrite creates the file or opens it without truncating, so an upload can
                // arrive in chunks: begin 4096 with len 1024 writes bytes 4096 to 5119.
                using (System.IO.Stream fs = System.IO.File.OpenWrite(fileFullName))
                {
                    fs.Position = begin;
                    fs.Write(data, 0, (int)len);
                    fs.Flush();
                }
                return "ok";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }        
    }
}
