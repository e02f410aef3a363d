/*
 * Static helpers for a protocol log controlled by the registry, loose value conversion, a form
 * POST over HTTP, and a cipher that works character by character with a key. The Debug flag and
 * InstallDir are read again from HKLM on every log call, so registry changes take effect at once.
 * Val and Decrypt log their failures, so a log file that cannot be opened turns their fallback
 * result into an exception.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Windows.Forms; 

using System.Text;
using System.Net;

namespace Galvira.Utils {
    public class ToolsLib {
		#region Debug-Methoden
		[System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "OutputDebugStringA", SetLastError = true)]
		private static extern void OutputDebugStringA(string lpOutputString);
		#endregion

        /// <summary>
        /// InstallDir is used as a prefix exactly as stored, so it must end in a backslash. The
        /// fallback is the assembly's directory taken from its CodeBase URI, with the file: prefix
        /// stripped.
        /// </summary>
        public static string LogFileName {
            get {
                return RegistryUtil.ReadFromRegistry(Registry.LocalMachine,
                    @"SOFTWARE\galvira\mceAuction",
                    "InstallDir",
                    System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase).Replace(@"file:\", "") + "\\") + "protocol.log";
            }
        }

		public static bool WriteLog {
			get {
                return isTrue(RegistryUtil.ReadFromRegistry(Registry.LocalMachine,
                    @"SOFTWARE\galvira\mceAuction", "Debug", "false"));
			}
		}

		/// <summary>
		/// Only null, "0", and "false" or "falsch" in any letter case count as false; any other
		/// value, such as "1" or "yes", is true.
		/// </summary>
		public static bool isTrue(object o) {
			if(o == null) return false;
			if(o.ToString() == "0") return false;
			if(o.ToString().ToLower() == "false") return false;
			if(o.ToString().ToLower() == "falsch") return false;
			return true;
		}

        public static int Val(object o) {
			int i;
			try {
				i = int.Parse(o.ToString());
			}
			catch {
				LogStr("Umwandlung von String in Int klappte nicht, siehe Tools.cs->Val");
				i = 0;
			}
			return i;
        }

        public static void LogStr(string sLogText) {
            // Both WriteLog and LogFileName query the registry, so every call does two registry
            // reads.
            if(WriteLog) {
                // File protocoll
                try {
                    StreamWriter sw = new StreamWriter(LogFileName, true);
                    sw.WriteLine(DateTime.Now + " " + sLogText);
                    sw.Close();
                }
                catch {
                    throw new Exception("Unable to open Logfile");
                }
            }
        }

        public static void DebugMsg(string sMsg) {
            OutputDebugStringA(sMsg);
        }

		public static string getHttpResponse(string postData, string URLValue) {
			StringBuilder sb = new StringBuilder();
			HttpWebResponse webresponse = null;
			try {
				ASCIIEncoding encoding = new ASCIIEncoding();

				HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(URLValue);
				webrequest.Method = "POST";
				webrequest.ContentType = "application/x-www-form-urlencoded";
				// ASCIIEncoding emits one byte per char, so the string length equals the number of
				// bytes written below.
				webrequest.ContentLength = postData.Length;
				Stream stream = webrequest.GetRequestStream();
				Byte[] bytes = encoding.GetBytes(postData);
				stream.Write(bytes, 0, bytes.Length);
				stream.Close();

				webresponse = (HttpWebResponse)webrequest.GetResponse();
				Stream receiveStream = webresponse.GetResponseStream();
				Encoding encode = System.Text.Encoding.GetEncoding("utf-8");
				StreamReader sr = new StreamReader(receiveStream, encode);
				char[] read = new Char[1024];
				int count = 0;

				// The body is decoded as UTF-8 whatever charset the response declares, and is
				// collected in chunks of 1024 chars.
				while((count = sr.Read(read, 0, 1024)) > 0)
					sb.Append(read, 0, count);
				webresponse.Close();
				sr.Close();
				receiveStream.Close();
			}
			catch {
				// The caller gets the failure, not an empty or partial answer.
				if (webresponse != null) webresponse.Close();
				throw;
			}
			return sb.ToString();
		}

#region Encryption

        #region DECRYPT
        public static string Encrypt(string sString, string sKey) {
            string sAnswer = "";
            string sMiniString = "";
            string sMiniKey = "";

            for (int i = 1; i <= sString.Length; i++) {
                sMiniString = sString.Substring(i - 1, 1);
                // Key chars are taken cyclically starting with the first: for a 3-char key,
                // i=1,2,3,4 give indexes 0, 1, 2 (from -1) and 0.
                int iKeyIndex = (i % sKey.Length) - 1;
                if(iKeyIndex<0) iKeyIndex=sKey.Length -1;
                sMiniKey = sKey.Substring(iKeyIndex, 1);

                // Each output pair is the hex of the sum of the two char codes, e.g.
                // 'A'(65)+'B'(66)=131 gives "83".
                sMiniString = ((sMiniString.ToCharArray()[0]) + (sMiniKey.ToCharArray()[0])).ToString("X2");
                sAnswer = sAnswer + sMiniString;
            }

            return sAnswer;
        }


        public static string Decrypt(string sString, string sKey) {
            string sAnswer = "";
            string sMiniString = "";

            char[] cString = sString.ToCharArray();
            char[] cKey = sKey.ToCharArray();

            int iKeyIndex = 0;
            int iStringIndex = 1;
            try {
                // Reads two hex digits per character and repeats Encrypt's key cycle through
                // iStringIndex; an odd final digit is ignored.
                for (int i = 1; i < sString.Length; i = i + 2) {
                    iKeyIndex = (iStringIndex++ % sKey.Length) - 1;
                    if(iKeyIndex<0) iKeyIndex=sKey.Length -1;

                    sMiniString = Convert.ToChar(Uri.FromHex(cString[i - 1]) * 16 + Uri.FromHex(cString[i]) - cKey[iKeyIndex]).ToString();
                    sAnswer = sAnswer + sMiniString;
                }
            } catch (Exception ex) {
                LogStr("Exception in Decrypt: " + ex.Message);
            }
            return sAnswer;
        }

        #endregion
#endregion
    }
}
