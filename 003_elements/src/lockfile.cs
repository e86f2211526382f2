/*
 * Serialises access to a file by way of a named system semaphore with a count of one, whose name
 * comes from the file path. Lock and Unlock share a single static semaphore field, so every Lock
 * must be followed by its Unlock before the next Lock.
 */
using System;
using System.IO.Compression;
using System.Threading;
using System.Windows.Forms;
using System.Security;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Security.Principal;
using System.Security.AccessControl;


namespace elements
{
    public static class  LockFile
    {
        private static Semaphore semaphore;

        public static bool Lock(string name)
        {
            // Backslashes are replaced and colons dropped so that the path forms a single name in
            // the session-local "Local\" namespace.
            string systemName = "Local\\" + name.Replace("\\", "_").Replace(":", "");

            semaphore = new Semaphore(1, 1, systemName);
            
            // After a two-second wait times out, the semaphore is recreated and waited on for one
            // more second. In every path the method returns true.
            if (!semaphore.WaitOne(2000))
            {
                writeToLogFile("name is false " + name);
                Unlock(name);
                semaphore = new Semaphore(1, 1, systemName);
                semaphore.WaitOne(1000);
            }

            return true;
                
        }

        /// <summary>
        /// The argument is not used. Unlock acts on whichever semaphore the last Lock stored.
        /// </summary>
        public static void Unlock(string file)
        {
            try
            {
                semaphore.Release();
            }
            catch
            {
               
            }
            semaphore.Dispose();
        }

        private static void writeToLogFile(string logMessage)
        {
            WelraNex.ClueLog.log(logMessage, WelraNex.ClueLogLevel._2_INFO, @"%temp%\lock.log", "", true);
        }

        

        
    }
}
