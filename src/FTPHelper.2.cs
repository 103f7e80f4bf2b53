using System;
using System.IO;
using System.Net;

namespace SlabImporter {
    /// <summary>
    /// All requests share one credential set and one connection group so kept-alive FTP connections
    /// are reused between calls.
    /// </summary>
    public class FTPHelper {
        private NetworkCredential credentials;

        public FTPHelper(string ftpUsername, string ftpPassword) {
            credentials = new NetworkCredential(ftpUsername, ftpPassword);
        }

        #region Public File Methods
        public bool CreateDirectory(string target) {
            FtpWebRequest request = CreateFtpWebRequest(target);
            if(request == null) {
                return false;
            }

            request.Method = WebRequestMethods.Ftp.MakeDirectory;

            try {
                using(FtpWebResponse response = request.GetResponse() as FtpWebResponse) {
                    return response.StatusCode == FtpStatusCode.PathnameCreated
                        || response.StatusCode == FtpStatusCode.CommandOK
                        || response.StatusCode == FtpStatusCode.FileActionOK;
                }
            } catch(Exception) {
                return true;
            }
        }

        public bool DeleteFile(string target) {
            FtpWebRequest request = CreateFtpWebRequest(target);
            if(request == null) {
                return false;
            }

            request.Method = WebRequestMethods.Ftp.DeleteFile;

            try {
                using(FtpWebResponse response = request.GetResponse() as FtpWebResponse) {
                    return response.StatusCode == FtpStatusCode.CommandOK
                        || response.StatusCode == FtpStatusCode.FileActionOK;
                }
            } catch(Exception) {
                return false;
            }
        }

        public bool WriteFile(string target, byte[] buffer) {
            FtpWebRequest request = CreateFtpWebRequest(target);
            if(request == null) {
                return false;
            }

            request.Method = WebRequestMethods.Ftp.UploadFile;
            // ContentLength is set from the buffer; a null buffer throws here, outside the try,
            // and reaches the caller.
            request.ContentLength = buffer.Length;

            try {
                using(Stream stream = request.GetRequestStream()) {
                    stream.Write(buffer, 0, buffer.Length);
                    // The upload stream must be closed before GetResponse, or the transfer is not
                    // finished and the final status is not read.
                    stream.Close();

                    using(FtpWebResponse response = request.GetResponse() as FtpWebResponse) {
                        return response.StatusCode == FtpStatusCode.CommandOK
                            || response.StatusCode == FtpStatusCode.FileActionOK
                            || response.StatusCode == FtpStatusCode.ClosingData;
                    }
                }
            } catch {
                return false;
            }
        }

        public bool RemoveDirectory(string target) {
            FtpWebRequest request = CreateFtpWebRequest(target);
            if(request == null) {
                return false;
            }

            request.Method = WebRequestMethods.Ftp.RemoveDirectory;

            try {
                using(FtpWebResponse response = request.GetResponse() as FtpWebResponse) {
                    return response.StatusCode == FtpStatusCode.CommandOK
                        || response.StatusCode == FtpStatusCode.FileActionOK;
                }
            } catch(Exception) {
                return false;
            }
        }
        #endregion

        #region FTP Web Request Methods
        /// <summary>
        /// Returns null when the path cannot form a valid FTP URI, so each public method fails with
        /// false rather than throwing.
        /// </summary>
        private FtpWebRequest CreateFtpWebRequest(string uri) {
            FtpWebRequest request;
            try {
                // The boolean result is ignored; an empty path is left unchanged and rejected by
                // Create instead.
                HomogenizePath(ref uri);

                request = (FtpWebRequest)FtpWebRequest.Create(uri);
                request.Credentials = credentials;
                request.UsePassive = true;
                request.UseBinary = true;
                request.KeepAlive = true;
                request.ConnectionGroupName = "GallevanFTP";
            } catch(Exception) {
                return null;
            }

            return request;
        }

        private static bool HomogenizePath(ref string source) {
            if(string.IsNullOrWhiteSpace(source)) {
                return false;
            }

            source = StripIllegalFilenameCharacters(source);
            source = source.Replace("\\", "/");
            // A single pass, so "///" collapses only to "//".
            source = source.Replace("//", "/");
            source = source.Replace(":/", "://");
            return source.Length != 0 && !string.IsNullOrWhiteSpace(source);
        }

        /// <summary>
        /// Path separators and ':' are kept by default so a full URI survives; only other invalid
        /// file-name characters are removed.
        /// </summary>
        private static string StripIllegalFilenameCharacters(string source, bool stripPathChars = false) {
            foreach(char ch in Path.GetInvalidFileNameChars()) {
                if(!stripPathChars && (ch == '\\' || ch == '/' || ch == ':')) {
                    continue;
                }

                if(source.Length > 0) {
                    string chipping = ch.ToString();
                    if(chipping.Length > 0) {
                        source = source.Replace(chipping, string.Empty);
                    }
                } else {
                    return source;
                }
            }
            return source;
        }
        #endregion
    }
}
