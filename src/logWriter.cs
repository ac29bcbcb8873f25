/*
 * Echoes each message to the console and appends it, stamped with the local time, to DorlaVex.log
 * under the configured LogPath.
 */
using System;
using System.IO;
using System.Configuration;

namespace DorlaVex
{
    class logWriter
    {
        public static void write( String Message )
        {
            Console.WriteLine( Message );
            
            String strLogDirectory = ConfigurationSettings.AppSettings["LogPath"];
            String logFile = strLogDirectory + "/DorlaVex.log";
            // The file is reopened for each message; this happens outside the try, so a missing
            // log directory throws to the caller.
            StreamWriter logErrorFile = new StreamWriter( logFile, true );
            try 
            {
                logErrorFile.WriteLine( DateTime.Now + ": " + Message );
                logErrorFile.Flush();
                logErrorFile.Close();
            } 
            catch (Exception e) 
            {
                Console.WriteLine( e.Message);
            } 
        }
    }
}
