/*
 * Wraps FtpWebRequest calls against one repository root: uploads, downloads, directory creation
 * and name listings. Each call is a single request built from serverUrl plus a relative path and
 * sent with the shared credential. PushFile first builds every parent directory of its destination
 * through CreateDir, then streams the local file via PushStream. Downloads either buffer the whole
 * remote file into a rewound MemoryStream or write it to a local path. The config and mod-file
 * helpers only compose repository2/mods paths for those downloads. Failures surface as
 * WebException from GetResponse, except in CreateDir, which swallows them, and
 * GetNumFilesInDirectory, which maps a missing directory to 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace ServerDeployer.FTP
{
    public static class Control
    {
        /// <summary>
        /// Every request in this class sends this same credential pair.
        /// </summary>
        static NetworkCredential serverCredentials = new NetworkCredential("<ftp-user>", "<ftp-password>");

        /// <summary>
        /// The repository root, ending in a slash. The REPOSITORY_URL environment variable points
        /// it at another server.
        /// </summary>
        static String serverUrl = Environment.GetEnvironmentVariable("REPOSITORY_URL") ?? "ftp://repository.example/";

        /// <summary>
        /// Uploads the whole stream to serverUrl plus destination, replacing any file already
        /// there. The stream must be seekable, since it is rewound first; a caller that has just
        /// written into a MemoryStream can pass it directly. The method returns true whenever it
        /// returns, because a failed transfer throws instead.
        /// </summary>
        public static bool PushStream(Stream stream, string destination)
        {
            FtpWebRequest upload_request = ((FtpWebRequest)WebRequest.Create(serverUrl + destination));
            upload_request.Method = WebRequestMethods.Ftp.UploadFile;
            upload_request.Credentials = serverCredentials;

            Stream upStream = upload_request.GetRequestStream();
            stream.Seek(0, SeekOrigin.Begin);

            stream.CopyTo(upStream);
            // Closing the request stream ends the data transfer; GetResponse then waits for the
            // server's final status for the upload.
            upStream.Close();
            FtpWebResponse file_upload_response = (FtpWebResponse)upload_request.GetResponse();
            Console.WriteLine("Upload File Complete, status {0}", file_upload_response.StatusDescription);
            file_upload_response.Close();
            return true;
        }

        /// <summary>
        /// Creates each parent directory of the destination before uploading. For "a/b/c.txt" the
        /// loop calls CreateDir("a") and then CreateDir("a/b"): each slash triggers creation of the
        /// prefix before it, and the name after the last slash never becomes a directory.
        /// </summary>
        public static bool PushFile(ServerDeployer.FTP.UploadFile upFile)
        {
            string curdir = "";
            string destinationFilename = upFile.destinationFilename;

            for (int i = 0; i < destinationFilename.Length; i++)
            {
                char curChar = destinationFilename[i];
                if (curChar == '/')
                {
                    CreateDir(curdir);
                }
                curdir += curChar;
            }


            // The local file is opened only after the directory requests, so a missing source file
            // throws once the folders already exist on the server. The finally closes the file
            // even when the upload throws.
            FileStream file = File.OpenRead(upFile.sourceFilename);
            try
            {
                PushStream(file, upFile.destinationFilename);
            }
            finally
            {
                file.Close();
            }
            return true;
        }

        /// <summary>
        /// Sends one MakeDirectory request. Because the exception is caught, callers cannot tell an
        /// existing directory from one that could not be made.
        /// </summary>
        public static void CreateDir(string directory_name)
        {
            FtpWebRequest request = ((FtpWebRequest)WebRequest.Create(serverUrl+directory_name));
            request.Method = WebRequestMethods.Ftp.MakeDirectory;
            request.Credentials = serverCredentials;

            try
            {
                FtpWebResponse dir_response = (FtpWebResponse)request.GetResponse();
                Console.WriteLine("Created directory, status {0}", dir_response.StatusDescription);
                dir_response.Close();
            }
            catch (Exception ex)
            {
                //dont do anything, its not very bad if there are already files/folders on the server ;)
            }
        }

        /// <summary>
        /// The mod folder is created before its config and files subfolders, which live inside it.
        /// </summary>
        public static void CreateNewModRepo(String modname)
        {
            CreateDir("repository2/mods/" + modname);
            CreateDir("repository2/mods/" + modname + "/config");
            CreateDir("repository2/mods/" + modname + "/files");
        }

        /// <summary>
        /// Reads the entire remote file into memory and returns it positioned at 0, so the FTP
        /// response can be closed before the caller reads. The caller owns the returned stream.
        /// </summary>
        public static Stream GetFileFromServer(string Filename)
        {
            FtpWebRequest get_request = ((FtpWebRequest)WebRequest.Create(serverUrl + Filename));
            get_request.Method = WebRequestMethods.Ftp.DownloadFile;
            get_request.Credentials = serverCredentials;
            FtpWebResponse response = (FtpWebResponse)get_request.GetResponse();
            Stream responseStream = response.GetResponseStream();
            MemoryStream tempStream = new MemoryStream();

            try
            {
                responseStream.CopyTo(tempStream);
                tempStream.Seek(0, SeekOrigin.Begin);
            }
            finally
            {
                responseStream.Close();
                response.Close();
            }

            return tempStream;
        }

        /// <summary>
        /// GetResponse runs before anything local is touched, so a missing remote file throws
        /// without creating the destination folder or an empty file. FileMode.Create truncates an
        /// existing local file.
        /// </summary>
        public static void DownloadFile(string Filename, string DestinationFilename)
        {
            FtpWebRequest get_request = ((FtpWebRequest)WebRequest.Create(serverUrl + Filename));
            get_request.Method = WebRequestMethods.Ftp.DownloadFile;
            get_request.Credentials = serverCredentials;
            FtpWebResponse response = (FtpWebResponse)get_request.GetResponse();
            Stream responseStream = response.GetResponseStream();
            // GetDirectoryName gives an empty string for a bare file name such as "mod.jar", and
            // Directory.CreateDirectory rejects an empty path, hence the check.
            string folderPath = Path.GetDirectoryName(DestinationFilename);
            if (folderPath != "")
            {
                Directory.CreateDirectory(folderPath);
            }

            FileStream destination = File.Open(DestinationFilename, FileMode.Create);
            try
            {
                responseStream.CopyTo(destination);
            }
            finally
            {
                destination.Close();
                responseStream.Close();
                response.Close();
            }
        }

        /// <summary>
        /// Config files are stored one directory per file name, with each revision a file named by
        /// its number. For mod "X", file "a.cfg" and revision 3 the path is
        /// "repository2/mods/X/config/a.cfg/3".
        /// </summary>
        public static Stream GetConfigFile(String Modname, String configfileName, int revision)
        {
            string path = "repository2/mods/" + Modname + "/config/" + configfileName + "/" + revision;
            return GetFileFromServer(path);
        }

        public static void DownloadConfigFile(String Modname, String configfileName, int revision, string destinationFile)
        {
            string path = "repository2/mods/" + Modname + "/config/" + configfileName + "/" + revision;
            DownloadFile(path, destinationFile);
        }

        /// <summary>
        /// Mod files have no revision folder, so each name maps to exactly one file under files/.
        /// </summary>
        public static Stream GetModFile(String Modname, String Modfile)
        {
            string path = "repository2/mods/" + Modname + "/files/" + Modfile;
            return GetFileFromServer(path);
        }

        public static void DownloadModFile(String Modname, String Modfile, string destinationFile)
        {
            string path = "repository2/mods/" + Modname + "/files/" + Modfile;
            DownloadFile(path, destinationFile);
        }

        /// <summary>
        /// Counts the lines of a name listing, one line per entry. A missing directory returns 0,
        /// and any other failure is thrown.
        /// </summary>
        public static int GetNumFilesInDirectory(String directory)
        {
            int rev = 0;
            try
            {
                // Used as a highest config revision, this count equals the top revision only while
                // the revision files run 1 to n with no gaps; files 1 and 2 give 2.
                FtpWebRequest request = ((FtpWebRequest)WebRequest.Create(serverUrl + directory));
                request.Method = WebRequestMethods.Ftp.ListDirectory;
                request.Credentials = serverCredentials;
                FtpWebResponse response = (FtpWebResponse)request.GetResponse();
                Stream responseStream = response.GetResponseStream();
                StreamReader sr = new StreamReader(responseStream);
                String l = sr.ReadLine();
                while (l != null)
                {
                    rev++;
                    l = sr.ReadLine();
                }

                sr.Close();
                response.Close();

                return rev;
            }
            catch (WebException ex) when (((FtpWebResponse)ex.Response)?.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable)
            {
                // The null-conditional makes a WebException without a response, such as a
                // connection failure, fail the filter, so it propagates.
                return 0;
            }
        }
    }
}
