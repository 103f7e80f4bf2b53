/*
 * Performs single FTP operations (make a directory, delete a file, upload a byte buffer, remove a
 * directory). Each operation runs on a fresh FtpWebRequest that CreateFtpWebRequest builds with
 * the stored credentials after HomogenizePath normalises the target string. Each public method
 * returns false when no request can be built. Otherwise the result comes from the response status
 * code or from that method's exception handling, which differs between methods.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;


namespace SlabImporter
{
    public class FTPHelper
    {

        /// <summary>
        /// Set once in the constructor and attached to every request, so all operations log in as
        /// the same user.
        /// </summary>
        private NetworkCredential credentials;

        public FTPHelper(string ftpUsername, string ftpPassword)
        {
            credentials = new NetworkCredential(ftpUsername, ftpPassword);
        }

        public bool CreateDirectory(string target)
        {
            var request = CreateFtpWebRequest(target);

            if (request == null)
            {
                return false;
            }

            request.Method = WebRequestMethods.Ftp.MakeDirectory;

            try
            {
                using (var response = request.GetResponse() as FtpWebResponse)
                {
                    return
                        response.StatusCode == FtpStatusCode.PathnameCreated
                        || response.StatusCode == FtpStatusCode.CommandOK
                        || response.StatusCode == FtpStatusCode.FileActionOK;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                // Unlike the other operations, every exception here returns true, including the
                // WebException raised for an error reply. False comes only from a request that
                // can't be built or from an unlisted status code.
                return true;
            }
        }

        public bool DeleteFile(string target)
        {
            var request = CreateFtpWebRequest(target);

            if (request == null)
            {
                return false;
            }

            request.Method = WebRequestMethods.Ftp.DeleteFile;

            try
            {
                using (var response = request.GetResponse() as FtpWebResponse)
                {
                    return
                        response.StatusCode == FtpStatusCode.CommandOK
                        || response.StatusCode == FtpStatusCode.FileActionOK;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                return false;
            }
        }

        public bool WriteFile(string target, byte[] buffer)
        {
            var request = CreateFtpWebRequest(target);

            if (request == null)
            {
                return false;
            }

            request.Method = WebRequestMethods.Ftp.UploadFile;
            // Set to the whole buffer, which is written in a single call below.
            request.ContentLength = buffer.Length;

            try
            {
                using Stream stream = request.GetRequestStream();

                stream.Write(buffer, 0, buffer.Length);
                // The request stream is closed before GetResponse because the upload only
                // completes, and the reply only arrives, once the data stream is closed. The using
                // declaration disposes it again at the end of the block.
                stream.Close();

                using (var response = request.GetResponse() as FtpWebResponse)
                {
                    // ClosingData is the reply after a finished transfer, so it counts as success
                    // alongside the OK codes.
                    return
                        response.StatusCode == FtpStatusCode.CommandOK
                        || response.StatusCode == FtpStatusCode.FileActionOK
                        || response.StatusCode == FtpStatusCode.ClosingData;
                }
            }
            catch
            {
                // Exceptions are not traced here, so a failed upload shows only as false.
                return false;
            }
        }

        public bool RemoveDirectory(string target)
        {
            var request = CreateFtpWebRequest(target);

            if (request == null)
            {
                return false;
            }

            request.Method = WebRequestMethods.Ftp.RemoveDirectory;

            try
            {
                using (var response = request.GetResponse() as FtpWebResponse)
                {
                    return
                        response.StatusCode == FtpStatusCode.CommandOK
                        || response.StatusCode == FtpStatusCode.FileActionOK;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                return false;
            }
        }

        private FtpWebRequest CreateFtpWebRequest(string uri)
        {
            try
            {
                // The bool result is ignored. For a null or blank uri the string is left
                // unchanged, WebRequest.Create then throws, and the catch turns that into null.
                HomogenizePath(ref uri);
                // The cast throws for a non-ftp scheme because WebRequest.Create returns another
                // request type; that also ends in null.
                var request = (FtpWebRequest)WebRequest.Create(uri);
                request.Credentials = credentials;
                // Passive mode, binary transfers and kept-alive connections in one named group
                // apply to every operation, so consecutive requests can share a connection.
                request.UsePassive = true;
                request.UseBinary = true;
                request.KeepAlive = true;
                request.ConnectionGroupName = "SlabsmithFTP";
                return request;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                return null;
            }
        }

        private static bool HomogenizePath(ref string source)
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                return false;
            }

            source = StripIllegalFilenameCharacters(source);
            source = source.Replace("\\", "/");
            source = source.Replace("//", "/");
            source = source.Replace(":/", "://");

            return source.Length != 0 && string.IsNullOrWhiteSpace(source) == false;
        }

        /// <summary>
        /// Removes each character from Path.GetInvalidFileNameChars except backslash, slash and
        /// colon, unless stripPathChars is true, and returns early once the string is empty.
        /// </summary>
        private static string StripIllegalFilenameCharacters(string source, bool stripPathChars = false)
        {
            foreach (var item in Path.GetInvalidFileNameChars())
            {
                if (stripPathChars || (item != '\\' && item != '/' && item != ':'))
                {
                    if (source.Length <= 0)
                    {
                        return source;
                    }

                    var value = item.ToString();
                    if (value.Length != 0)
                    {
                        source = source.Replace(value, string.Empty);
                    }
                }
            }

            return source;
        }
    }
}
