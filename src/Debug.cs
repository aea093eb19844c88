/*
 * Appends timestamped lines to one log file shared by the whole program. SetUp stores the file and
 * a debug switch in static fields, AddText writes only when that switch is on, and LogException
 * and ShowErrorDialog write every time, all through Write.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Dalmemex
{
    public static class Debug
    {
        /// <summary>
        /// Stays null until SetUp runs, so writes made before then fail inside Write and are
        /// dropped.
        /// </summary>
        private static string _strLogFile;
        private static bool _blnDebug;

        /// <summary>
        /// Sets the log file (null: the program's name with .log beside it) and whether AddText writes.
        /// </summary>
        public static void SetUp(string strLogFile, bool blnDebug)
        {
            if (strLogFile == null)
            {
                strLogFile = Path.ChangeExtension(Application.ExecutablePath, ".log");
            }
            _strLogFile = strLogFile;
            _blnDebug = blnDebug;
        }

        public static void AddText(string strText)
        {
            if (_blnDebug)
            {
                Write(strText);
            }
        }

        public static void LogException(string strWhere, Exception exception)
        {
            Write("Fehler in " + strWhere + ": " + exception);
        }

        public static void ShowErrorDialog(Exception exception)
        {
            LogException("Main", exception);
            MessageBox.Show(exception.ToString(), "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private static void Write(string strText)
        {
            try
            {
                // Each call opens, appends to and closes the file. A failed write, such as a
                // missing folder, a locked file or an unset path, is caught and dropped, so
                // logging never throws into the caller.
                File.AppendAllText(_strLogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + strText + Environment.NewLine);
            }
            catch
            {
            }
        }
    }
}
