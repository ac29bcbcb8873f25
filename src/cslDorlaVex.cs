/*
 * Runs once as a console job that downloads one XML document from a receive URL into the inbound
 * directory, then posts each outbound *.xml file as multipart form data to a send URL and moves it
 * to the archive directory. Command-line values for ParentPID, Password and test mode take
 * precedence; empty values are filled from app config keys, using the keys ending in Test when
 * test mode is on. Both URLs get Password and ParentPID appended as query parameters, and
 * hideQuery cuts them off before logging. The receive runs before any upload, so a download
 * failure ends the run with the outbound files left in place. Every step logs through
 * logWriter.write, and uploadFile is a more general multipart uploader that returns the response
 * text.
 */
using System;
using System.IO;
using System.Configuration;
using System.Collections.Specialized;
using System.Text;
using System.Net;

namespace DorlaVex
{
	class cslDorlaVex
	{
		[STAThread]
		static void Main(string[] args)
		{
			// logWriter reads the same LogPath key itself, so this value only decides which
			// directory is created here and what is shown in the log.
			string strLogPath = ConfigurationSettings.AppSettings["LogPath"];

            // The send and receive URLs are never taken from the arguments, so they always come
            // from config below; the empty defaults mark values still to be filled.
            string paramParentPID = "";
            string paramPassword = "";
            string paramGlaxisSendURL = "";
            string paramGlaxisReceiveURL = "";

            Boolean paramTestMode = false;
            // Set only when a test-mode argument matched, so an explicit false can be told apart
            // from no argument at all.
            Boolean paramTestModeGiven = false;
			
            // Setup logging Directory
			DirectoryInfo logDir = new DirectoryInfo( strLogPath );
			// The directory must exist before the first log write, because logWriter opens a file
			// inside it on every call.
			if( !logDir.Exists ) {
				logDir.Create();
			}
			logDir = null;

            logWriter.write("============= DORLAVEX.EXE EXECUTED ====================");

            // check for command line parameters
            if( args.Length > 0 )
            {
                // Counts recognised arguments. Each loop breaks on its first match, so each adds
                // at most one.
                int cmdLineArgumentCount = 0;
                foreach (string commandLineArgument in args)
                {
                    // The match is by case-sensitive prefix. Quotes are removed and the value
                    // after the first '=' is kept, so PID="123" becomes 123.
                    if (commandLineArgument.StartsWith("ParentPID=") || commandLineArgument.StartsWith("PARENTPID=") || commandLineArgument.StartsWith("PID=")) {
                        paramParentPID = commandLineArgument.Replace("\"", "");
                        paramParentPID = paramParentPID.Substring(paramParentPID.IndexOf("=") + 1);
                        logWriter.write("Username command line argument found: " + commandLineArgument);
						cmdLineArgumentCount++;
                        break;
                    }
                }

                foreach (string commandLineArgument in args)
                {
                    // Only the exact prefix Password= is accepted, and the value is kept out of
                    // the log.
                    if (commandLineArgument.StartsWith("Password="))
                    {
                        paramPassword = commandLineArgument.Replace("\"", "");
                        paramPassword = paramPassword.Substring(paramPassword.IndexOf("=") + 1);
                        logWriter.write("Password command line argument found");
						cmdLineArgumentCount++;
                        break;
                    }
                }

                foreach (string commandLineArgument in args)
                {
                    // The true spellings are checked before the false ones for each argument, and
                    // the first argument that matches either list decides the mode.
                    if (commandLineArgument.StartsWith("Test=1") || commandLineArgument.StartsWith("TEST=1") || commandLineArgument.StartsWith("TEST=true") || commandLineArgument.StartsWith("TEST=TRUE") || commandLineArgument.StartsWith("TestMode=1") || commandLineArgument.StartsWith("TestMode=true") || commandLineArgument.StartsWith("TESTMODE=1") || commandLineArgument.StartsWith("TESTMODE=true") || commandLineArgument.StartsWith("TESTMODE=TRUE"))
                    {
                        paramTestMode = true;
                        paramTestModeGiven = true;
                        logWriter.write("TestMode command line argument found: Entering Test Mode");
						cmdLineArgumentCount++;
						break;
                    }
                    else if (commandLineArgument.StartsWith("Test=0") || commandLineArgument.StartsWith("TEST=0") || commandLineArgument.StartsWith("TEST=false") || commandLineArgument.StartsWith("TEST=FALSE") || commandLineArgument.StartsWith("TestMode=0") || commandLineArgument.StartsWith("TESTMODE=0") || commandLineArgument.StartsWith("TESTMODE=false") || commandLineArgument.StartsWith("TESTMODE=FALSE"))
                    {
                        paramTestMode = false;
                        paramTestModeGiven = true;
                        logWriter.write("TestMode command line argument found: Entering in Production Mode");
						cmdLineArgumentCount++;
						break;
                    }
                }

				// Any unrecognised argument or any repeat makes the count fall short. For example,
				// PID=5 Password=x Extra gives 2 against 3, and PID=5 PID=6 gives 1 against 2, so
				// the run stops before touching any directory.
				if (cmdLineArgumentCount != args.Length) {
                    logWriter.write("Invalid usage: use format 'DorlaVex.exe ParentPID=XXXX Password=XXXX TestMode=true'");
                    logWriter.write("Script terminated abnormally");
					return;
				}

            } 

			 
            // Everything from here on reports failures through the catch at the end, which logs
            // only the exception message.
            try
            {
            
                logWriter.write("Logfile: " + strLogPath + "/DorlaVex.log");
                
                string strOutboundDirectory = ConfigurationSettings.AppSettings["OutboundPath"];
                logWriter.write("Outbound Directory: " + strOutboundDirectory);

                string strInboundDirectory = ConfigurationSettings.AppSettings["InboundPath"];
                logWriter.write("Inbound Directory: " + strInboundDirectory);

				string strArchiveDirectory = ConfigurationSettings.AppSettings["ArchivePath"];
                logWriter.write("Archive Directory: " + strArchiveDirectory);
            
				// test mode has not been explicitelydefined on the command line
				// let's look in the config file
				if (!paramTestModeGiven) {
					// The config is read only when no TestMode/Test argument was given, so an
					// explicit Test=0 keeps production mode. A missing or non-boolean TestMode
					// value throws here, and the outer catch only logs the message.
					paramTestMode = Boolean.Parse(ConfigurationSettings.AppSettings["TestMode"]);
					// Production mode from config is not logged here; only test mode gets a log
					// line.
					if (paramTestMode) {
						logWriter.write("TestMode value found in config file: Entering Test Mode");
					}
				}


				// Values from the command line are kept; only empty ones fall back to the
				// production keys.
				if (!paramTestMode) {
					if (paramParentPID.Length == 0) {
						paramParentPID = ConfigurationSettings.AppSettings["ParentPID"];
					}
					if (paramPassword.Length == 0) {
						paramPassword = ConfigurationSettings.AppSettings["Password"];
					}
					if (paramGlaxisSendURL.Length == 0) {
						paramGlaxisSendURL = ConfigurationSettings.AppSettings["GlaxisSendURL"];
					}
					if (paramGlaxisReceiveURL.Length == 0) {
						paramGlaxisReceiveURL = ConfigurationSettings.AppSettings["GlaxisReceiveURL"];
					}
				}
				else {
					if (paramParentPID.Length == 0) {
						paramParentPID = ConfigurationSettings.AppSettings["ParentPIDTest"];
					}
					if (paramPassword.Length == 0) {
						paramPassword = ConfigurationSettings.AppSettings["PasswordTest"];
					}
					if (paramGlaxisSendURL.Length == 0) {
						paramGlaxisSendURL = ConfigurationSettings.AppSettings["GlaxisSendURLTest"];
					}
					if (paramGlaxisReceiveURL.Length == 0) {
						paramGlaxisReceiveURL = ConfigurationSettings.AppSettings["GlaxisReceiveURLTest"];
					}

				}

				if (!paramGlaxisReceiveURL.EndsWith("?")) {
					paramGlaxisReceiveURL = paramGlaxisReceiveURL + "?";
				}
				paramGlaxisReceiveURL = paramGlaxisReceiveURL + "Password=" + paramPassword + "&ParentPID=" + paramParentPID;

				if (!paramGlaxisSendURL.EndsWith("?")) {
					paramGlaxisSendURL = paramGlaxisSendURL + "?";
				}
				paramGlaxisSendURL = paramGlaxisSendURL + "Password=" + paramPassword + "&ParentPID=" + paramParentPID;

                logWriter.write("Parent PID: " + paramParentPID);
                // The password is never logged in clear, and hideQuery removes the credentials
                // from both URLs.
                logWriter.write("Password: ********");
                logWriter.write("Send URL: " + hideQuery(paramGlaxisSendURL));
                logWriter.write("Receive URL: " + hideQuery(paramGlaxisReceiveURL));
                
                // setup archive directory
				DirectoryInfo DITo = new DirectoryInfo( strArchiveDirectory );

				// The archive directory must exist before the upload loop moves files into it.
				if( !DITo.Exists ) {
					DITo.Create();
				}
            
				DITo = null;

                // setup cache directories
                DirectoryInfo dirInbound = new DirectoryInfo( strInboundDirectory );

				// DownloadFile writes straight into this directory, so it is created before
				// doReceive runs.
				if( !dirInbound.Exists ) {
					dirInbound.Create();
				}
				dirInbound = null;

                // Always do the receive first.  if there is an error, we don't want to upload and archive the data.
                // We want to pick it up again.
                doReceive ( paramGlaxisReceiveURL, strInboundDirectory );
                

                DirectoryInfo DIFrom = new DirectoryInfo( strOutboundDirectory );

				if( !DIFrom.Exists ) {
					DIFrom.Create();
				}
            
				// Only *.xml files directly in the outbound directory are uploaded; subdirectories
				// are not searched.
				FileInfo[] fiFiles = DIFrom.GetFiles("*.xml");
            
				if( fiFiles.Length == 0 || fiFiles == null ) 
				{
					logWriter.write("No files found in outbound directory");
				}

                // Each file is uploaded and then archived before the next one starts, so a file
                // that fails stays in outbound for the next run.
                for ( int i = 0; i < fiFiles.Length; i++ ) 
				{
					try 
					{
						logWriter.write( fiFiles[i].FullName + "- Starting" );
                        uploadXMLFile( paramGlaxisSendURL, fiFiles[i].FullName );
                        logWriter.write( fiFiles[i].FullName + "- Completed" );
					} 
					catch (Exception e)
					{
						logWriter.write("Exception encountered from while submitting data: " + e.Message);
                        // Returning here also skips every later file in the list.
                        return;
                    }
					// The file keeps its name in the archive. FileInfo.MoveTo throws if that name
					// already exists there, and the outer catch then ends the run.
					fiFiles[i].MoveTo( strArchiveDirectory + "/" + fiFiles[ i ].Name );
				}
			} 
			catch (Exception e) 
			{
                logWriter.write( e.Message);
			}
		}

        /// <summary>
        /// Keeps the URL up to and including the first '?', so h/r?Password=p&amp;ParentPID=7 is
        /// logged as h/r?. A null URL, or one with no '?', is returned unchanged.
        /// </summary>
        private static string hideQuery(string url)
        {
            if (url == null)
            {
                return url;
            }
            int queryStart = url.IndexOf("?");
            if (queryStart < 0)
            {
                return url;
            }
            return url.Substring(0, queryStart + 1);
        }

        public static void doReceive( String strGlaxisReceiveURL, String strInboundDirectory )
        {
            try
            {
                logWriter.write("Receive Starting at url: " + hideQuery(strGlaxisReceiveURL));
                WebClient webClient = new WebClient();
                // The file name joins the year, month, day, hour, minute and second with no
                // padding, then a dash and the milliseconds. For example, hour 9, minute 5 and
                // second 3 contribute 953.
                webClient.DownloadFile( strGlaxisReceiveURL, strInboundDirectory + "/" + DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString() + DateTime.Now.Day.ToString() + DateTime.Now.Hour.ToString() + DateTime.Now.Minute.ToString() + DateTime.Now.Second.ToString() + "-" + DateTime.Now.Millisecond.ToString() + ".xml");
                logWriter.write( "Receive Complete" );
            }
            catch (Exception e)
            {
                logWriter.write("Exception encountered while retreiving data: " + e.Message);
                // The rethrow reaches Main's outer catch, which skips all uploads so outbound
                // files stay for a later run.
                throw;
            }
        }

        /// <summary>
        /// Posts one file as a single multipart part and logs the server's reply. A missing file is
        /// logged and the method returns without an exception.
        /// </summary>
        private static void uploadXMLFile(string url, string file)
        {
            FileStream fileStream = null;
            Stream requestStream = null;
            if (!File.Exists(file))
            {           
                logWriter.write("UploadFile: " + file + " doesn't exist.");
                return;
            }
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.Method = "POST";
                // The boundary comes from the current tick count, which makes it unlikely to
                // appear inside the XML content.
                String strBoundary = "--------" + DateTime.Now.Ticks.ToString();
                httpWebRequest.ContentType = "multipart/form-data; boundary=" + strBoundary;

                StringBuilder sb = new StringBuilder();
                sb.Append("--" + strBoundary);
                sb.Append("\r\n");
                sb.Append("Content-Disposition: form-data; name=\"file\";");
                // The part carries the file name in an xmlfile parameter rather than filename.
                sb.Append(" xmlfile=\"" + Path.GetFileName(file) + "\";");
                sb.Append("\r\n");
                sb.Append("Content-Type: text/xml");
                sb.Append("\r\n");
                sb.Append("\r\n");

                string strPostHeader = sb.ToString();


                // ASCII encoding turns any non-ASCII character in the file name into '?'.
                byte[] postHeaderBytes = Encoding.ASCII.GetBytes(strPostHeader);
                byte[] boundaryBytes = Encoding.ASCII.GetBytes("\r\n--" + strBoundary + "--\r\n");

                try
                {
                    fileStream = new FileStream(file, FileMode.Open, FileAccess.Read);
                }
                catch (Exception exec)
                {
                    logWriter.write("UploadFile: new get FileStream error" + exec.Message);
                    throw;
                }

                // The body sent is the part header, the file bytes and the closing boundary, so
                // ContentLength must equal their sizes exactly, or GetRequestStream writes fail.
                byte[] arrFile = File.ReadAllBytes(file);

                // For example, a 100-byte header, a 2000-byte file and a 40-byte closing boundary
                // give 2140.
                httpWebRequest.ContentLength = postHeaderBytes.Length + arrFile.Length + boundaryBytes.Length;

                try
                {
                    using (requestStream = httpWebRequest.GetRequestStream())
                    {
                        requestStream.Write(postHeaderBytes, 0, postHeaderBytes.Length);
                        requestStream.Write(arrFile, 0, arrFile.Length);
                        requestStream.Write(boundaryBytes, 0, boundaryBytes.Length);

                        //Close
                        fileStream.Close();
                    }
                    // The response is read only after the using block has closed the request
                    // stream, which completes the body.
                    readResponse(httpWebRequest);
                }
                catch (Exception e)
                {
                    logWriter.write("UploadFile: GetRequestStream error " + e.Message);
                    throw;
                }
            }
            catch (Exception e)
            {
                // Errors from the inner blocks are logged again here with a second prefix and
                // passed on to Main, which stops the upload loop.
                logWriter.write("UploadFile" + e.Message);
                throw;
            }
            finally
            {
                // Closing again is harmless when the stream was already closed inside the using
                // block.
                if (fileStream != null) fileStream.Close();
                if (requestStream != null)
                {
                    requestStream.Close();
                }
            }
        }

        /// <summary>
        /// Reads the whole response body in 4096-byte chunks, decodes each chunk as ASCII and
        /// writes the result to the log as one entry.
        /// </summary>
        private static void readResponse(HttpWebRequest httpWebRequest)
        {
            try
            {
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                Stream responseStream = httpWebResponse.GetResponseStream();
                using (responseStream)
                {
                    int n;
                    byte[] buff = new byte[4096];
                    String response = "";
                    // Read returns 0 only at the end of the stream, so the loop ends once the full
                    // body has been read.
                    while ((n = responseStream.Read(buff, 0, buff.Length)) != 0)
                        response += Encoding.ASCII.GetString(buff, 0, n);
                    logWriter.write(response);
                }
            }
            catch (Exception e)
            {
                // An HTTP error status also arrives here as a WebException. It is logged and
                // rethrown, so the file is not archived.
                logWriter.write("Server responded with an error after upload: " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// An empty or null form name falls back to "file", and an empty or null content type falls
        /// back to application/octet-stream. The method returns the server's response text.
        /// </summary>
        public static string uploadFile(string uploadfile, string url, string fileFormName, string contenttype, NameValueCollection querystring, CookieContainer cookies)
        {
			if ((fileFormName == null) ||
				(fileFormName.Length == 0)) {

				fileFormName = "file";
			}

            if ((contenttype == null) ||
                (contenttype.Length == 0)) {

				contenttype = "application/octet-stream";
			}


            String queryString = "";

			if (querystring != null) {

                queryString = "?";
				foreach (string k in querystring.Keys) {
					// Each pair ends with '&', so keys a and b give ?a=1&b=2& appended directly to
					// the URL.
					queryString += k + "=" + querystring.Get(k) + "&";
				}
			}

			Uri uri = new Uri(url + queryString);


            // Generate post objects
            String boundary = "----------" + DateTime.Now.Ticks.ToString("x");
			
			// Create the data for our POST
			HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(uri);

			// Add the file Upload Cookies
			webrequest.CookieContainer = cookies;
			
			// add ContentType + boundary
			webrequest.ContentType = "multipart/form-data; boundary=" + boundary;
			webrequest.Method = "POST";

			// generate Headers

			StringBuilder sb = new StringBuilder();
			sb.Append("--");
            sb.Append(boundary);
            sb.Append("\r\n");
            sb.Append("Content-Disposition: form-data; name=\"");
            sb.Append(fileFormName + "\"; filename=\"" + Path.GetFileName(uploadfile));
            sb.Append("\"");
            sb.Append("\r\n");
            sb.Append("Content-Type: " + contenttype);
            sb.Append("\r\n");
            sb.Append("\r\n");
            
			String postHeader = sb.ToString();

            // This uploader encodes its headers as UTF-8, so non-ASCII file names are kept.
            byte[] postHeaderBytes = Encoding.UTF8.GetBytes(postHeader);
            byte[] boundaryBytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");

			// Open the file
			Stream fileStream = new FileStream(uploadfile, FileMode.Open, FileAccess.Read);

			// Calculate the request length
            long length = postHeaderBytes.Length + fileStream.Length + boundaryBytes.Length;
			webrequest.ContentLength = length;


            // Upload our data
            Stream requestStream = webrequest.GetRequestStream();
            requestStream.Write(postHeaderBytes, 0, postHeaderBytes.Length);

            // The buffer holds the smaller of the file size and 4096 bytes. An empty file gives a
            // zero-length buffer, Read returns 0, and only the header and boundary are sent.
            byte[] buffer = new Byte[(int)(fileStream.Length < 4096 ? fileStream.Length : 4096)];
            int bytesRead = 0;

            while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
            {
                requestStream.Write(buffer, 0, bytesRead);
            }
            
            requestStream.Write(boundaryBytes, 0, boundaryBytes.Length);
            // The request stream must be closed before GetResponse so that the body is complete.
            requestStream.Close();

            // Read response
            try
            {
                using (WebResponse response = webrequest.GetResponse())
                {
                    Stream responseStream = response.GetResponseStream();
                    using (StreamReader responseReader = new StreamReader(responseStream))
                    {
                        return responseReader.ReadToEnd();
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                requestStream.Close();
                fileStream.Close();
            }
        }
	}
}
