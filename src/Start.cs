/*
 * Launcher that updates itself and then starts a configured program, in two stages across two
 * processes. Main first attaches credentials to the default proxy, then branches on its own file
 * name: under any other name it reads runApp from its own .config, downloads that URL beside
 * itself, copies its executable to UPD2.exe and starts that copy with -UPD2:<config path>; as UPD2
 * it reads that config, hands regkey and runapp to StartControl.DoUpdateOnly, then calls
 * CallMetwinStart. CallMetwinStart needs AppStart.config beside the executable for the folder and
 * the config's exename setting for the file it launches. Failures are mostly logged through
 * DebugOutput or shown in message boxes.
 */
using System;
using System.Net;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using RunApp2;
using System.Xml;

namespace Melvato.Metwin
{
    static class Start
    {
		#region Konstanten
		private static string EXENAME = Path.GetFileName(Assembly.GetExecutingAssembly().CodeBase);
		/// <summary>
		/// Being true, Main runs DoUpdate(true) in the first-stage branch, so CallMetwinStart there
		/// is reached only when that call returns false.
		/// </summary>
		private static readonly bool autoupdate = true;
		#endregion

		#region Hauptschleife
		[STAThread]
        static void Main(string[] args)
        {
            IWebProxy p = WebRequest.DefaultWebProxy;
            // GetProxy returns the proxy address for this fixed destination, or the destination
            // itself when the proxy is bypassed, and the cache entries are keyed by that address.
            Uri u = p.GetProxy(new Uri("http://www.company.example/"));
            NetworkCredential nc = new NetworkCredential(
                "PROXY_USER", "PROXY_PASSWORD");
            CredentialCache cc = new CredentialCache();
            // Both default-credential entries are wrapped so an ArgumentException from Add is only
            // logged and the Basic entry below is still registered.
            try { cc.Add(u, "NTLM", CredentialCache.DefaultNetworkCredentials); } catch (ArgumentException e) { DebugOutput(e); }
            try { cc.Add(u, "Kerberos", CredentialCache.DefaultNetworkCredentials); } catch (ArgumentException e) { DebugOutput(e); }
            cc.Add(u, "Basic", nc);
            // Setting credentials on the shared default proxy lets later requests in this process
            // that use that proxy, including the downloads, offer them.
            p.Credentials = cc;

			try 
			{
				// The process name selects the stage: the copy started by DoUpdate runs as
				// UPD2.exe, so the uppercased name without extension tells the second stage from
				// the first.
				if (Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase).ToUpper() == "UPD2")
				{
					bool silent = false;
					for (int i = 0; i < args.Length ; i++)
					{
						string arg = args[i];
						// The first character of each argument is skipped, so -SILENT gives SILENT
						// at positions 1 to 6, and -UPD2:C:\App\L.exe.config gives UPD2: at 1 to 5
						// and the path from index 6. The loop breaks at the UPD2 argument, so
						// SILENT counts only when it comes before it, as DoUpdate arranges.
						if (arg.Length > 6 && arg.Substring(1,6).ToUpper() == "SILENT") { silent = true; }
						if (arg.Length > 6 && arg.Substring(1,5).ToUpper() == "UPD2:")
						{
							DoUpd2(silent, arg.Substring(6));
							break;
						}
					}
				}
				else
				{
					for (int i = 0; i < args.Length ; i++)
					{
						// Any argument whose text after the first character is UPDATE, such as
						// -update or /UPDATE, forces a visible update; a false result falls
						// through to the remaining checks.
						if (args[i].ToUpper().Substring(1) == "UPDATE")
						{
							if (DoUpdate(false)) return;
						}
					}
					// With no arguments, a missing AppStart.config also forces a visible update,
					// since CallMetwinStart cannot proceed without it.
					if (args.Length == 0)
					{
						string localDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
						string configFile = Path.Combine(localDir, "AppStart.config");
						if (!File.Exists(configFile))
						{
							if (DoUpdate(false)) return;
						}
					}
					if (autoupdate)
					{
						if (DoUpdate(true)) return;
					}
					string myConfigFile = Assembly.GetExecutingAssembly().Location + ".config";
					CallMetwinStart(myConfigFile);
				}
			}
			catch (Exception e) 
			{
				// DebugOutput and DebugShow are conditional on DEBUG, so in other builds a failure
				// here ends the process without any message.
				DebugOutput(e);
				DebugShow(e);
			}

        	} // main

			/// <summary>
			/// Second stage, run as UPD2.exe with the first stage's config path; Main ignores its
			/// result and ends afterwards.
			/// </summary>
			private static bool DoUpd2(bool silent, string ConfigFileName)
			{
				Form1 form1 = null;
				// Without SILENT the progress window appears at once; with SILENT it appears only
				// after the config is read, titled with the regkey value.
				if (!silent)
				{
					form1 = new Form1 ();
					form1.Show();
					form1.InfoText("Schritt 2/2");
				}
				string serverConfigFile = "";
				string Regkey = "";
				string runApp = "";
				XmlDocument doc = new XmlDocument();
				// With no resolver, loading resolves no external DTDs or entities referenced by
				// the file.
				doc.XmlResolver = null;
				try 
				{
					Debug.WriteLine(ConfigFileName, "FileName");
					doc.Load(ConfigFileName);
					XmlNode node = doc.SelectSingleNode("//appSettings");
					foreach (XmlNode nodeSetting in node.ChildNodes) 
					{
						string key = nodeSetting.Attributes?.GetNamedItem("key")?.Value;
						string value = nodeSetting.Attributes?.GetNamedItem("value")?.Value;
						// Entries missing a key or value attribute, or with either empty, are
						// skipped, as are comment nodes whose Attributes is null; keys match
						// case-insensitively and a later duplicate overwrites an earlier one.
						if ((key == null || key.Length == 0) || (value == null || value.Length == 0)) { continue; }
						if (key.ToLower() == "serverconfig") { serverConfigFile = value; }
						else
							if (key.ToLower() == "regkey") { Regkey = value; }
						else
							if (key.ToLower() == "runapp") { runApp = value; }
					}
				}
				catch (Exception e)
				{
					DebugOutput(e);
				}
				if (serverConfigFile != "")
				{
					// Sets the AppDomain's APP_CONFIG_FILE data to the serverconfig path before
					// StartControl runs; it stays unchanged when that setting is absent.
					AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE",serverConfigFile);
				}
				if (silent)
				{
					form1 = new Form1 ();
					form1.Text = Regkey;
					form1.Show();
					form1.InfoText("Bitte warten ...");
				}
				try
				{
					StartControl sc = new StartControl();
					sc.RegKey = Regkey;
					// Any exception from the update step is logged and the configured program is
					// still launched next.
					sc.DoUpdateOnly(runApp);
				}
				catch (Exception e)
				{
					DebugOutput(e);
				}

				CallMetwinStart(ConfigFileName);
				return true;
			}
			/// <summary>
			/// First stage; returns true only once UPD2.exe has been started, which makes Main exit
			/// and leaves the rest to that process.
			/// </summary>
			private static bool DoUpdate(bool silent)
			{
				Form1 form1 = null;
				if (!silent)
				{
					form1 = new Form1 ();
					form1.Show();
					form1.InfoText("Schritt 1/2");
				}
				string myConfigFile = Assembly.GetExecutingAssembly().Location + ".config";
				string runApp = "";
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				try 
				{
					Debug.WriteLine(myConfigFile, "FileName");
					doc.Load(myConfigFile);
					XmlNode node = doc.SelectSingleNode("//appSettings");
					foreach (XmlNode nodeSetting in node.ChildNodes) 
					{
						string key = nodeSetting.Attributes?.GetNamedItem("key")?.Value;
						string value = nodeSetting.Attributes?.GetNamedItem("value")?.Value;
						if ((key == null || key.Length == 0) || (value == null || value.Length == 0)) { continue; }
						if (key.ToLower() == "runapp")
						{
							runApp = value;
						}
					}
				}
				catch (Exception e)
				{
					DebugOutput(e);
				}
				Debug.WriteLine(runApp, "RunApp");
				// Without a runapp URL there is nothing to download, so the user sees an error and
				// Main continues with its next step.
				if (runApp == "")
				{
					MessageBox.Show("Update failed!", EXENAME, MessageBoxButtons.OK, MessageBoxIcon.Error);
					return false;
				}
				string updDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				// The download keeps the last segment of the URL path as its file name in the
				// executable's directory, e.g. a path ending in /dist/Setup.exe saves to Setup.exe
				// beside the executable.
				string fileName = Path.Combine(updDir, Path.GetFileName(new Uri(runApp).LocalPath));
				try 
				{
					// A failed download is only logged; the second stage is still started.
					DownloadFile(runApp, fileName);
				}
				catch (Exception e)
				{
					DebugOutput(e);
				}
				fileName = Path.Combine(updDir, "UPD2.exe");
				try 
				{
					// Copying the running executable gives the second stage its own file;
					// overwrite true replaces a UPD2.exe left from an earlier run.
					File.Copy(Assembly.GetExecutingAssembly().Location, fileName, true);
					// The quotes keep a config path with spaces as one argument, and -SILENT goes
					// first because the second stage stops scanning at the UPD2 argument.
					string args = "\"-UPD2:" + myConfigFile + "\"";
					if (silent) {args = "-SILENT " + args;}
					Process.Start(fileName, args);
				}
				catch (Exception e)
				{
					DebugOutput(e);
					return false;
				}
				return true;
			}
			/// <summary>
			/// Launches the target program: the folder comes from Config/AppFolderName in
			/// AppStart.config beside the executable and the file from the exename setting of the
			/// given config, e.g. folder Bin and exename Main.exe give &lt;exe
			/// dir&gt;\Bin\Main.exe.
			/// </summary>
			private static void CallMetwinStart(string ConfigFileName)
			{
				string localLinkPath = "";
				string localDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				string configFile = Path.Combine(localDir, "AppStart.config");
				// A missing or unreadable AppStart.config stops the launch with an error box; a
				// missing Config or AppFolderName node leaves the folder empty, so the program is
				// looked for directly beside the executable.
				if (File.Exists(configFile))
				{
					try 
					{
						XmlDocument doc = new XmlDocument();
						doc.XmlResolver = null;
						doc.Load(configFile);
						XmlNode node = doc.SelectSingleNode("Config");
						if (node != null)
						{
							XmlNode appFolderNode = node.SelectSingleNode("AppFolderName");
							if (appFolderNode != null)
							{
								localLinkPath = appFolderNode.InnerText;
							}
						}
					}
					catch
					{
						MessageBox.Show("Error in \"" + Path.GetFileName(configFile) + "\"!", EXENAME, MessageBoxButtons.OK, MessageBoxIcon.Error);
						return;
					}
				}
				else
				{
					MessageBox.Show("\"" + Path.GetFileName(configFile) + "\" not found!", EXENAME, MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}
				string exeName = "";
				XmlDocument configDoc = new XmlDocument();
				configDoc.XmlResolver = null;
				try 
				{
					Debug.WriteLine(ConfigFileName, "FileName");
					configDoc.Load(ConfigFileName);
					XmlNode node = configDoc.SelectSingleNode("//appSettings");
					foreach (XmlNode nodeSetting in node.ChildNodes) 
					{
						string key = nodeSetting.Attributes?.GetNamedItem("key")?.Value;
						string value = nodeSetting.Attributes?.GetNamedItem("value")?.Value;
						if ((key == null || key.Length == 0) || (value == null || value.Length == 0)) { continue; }
						if (key.ToLower() == "exename") { exeName = value; }
					}
				}
				catch (Exception e)
				{
					DebugOutput(e);
				}
				// Without exename no path can be built, so the launch stops here.
				if (exeName == "")
				{
					MessageBox.Show("\"" + localLinkPath + "\" not found!", EXENAME, MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}
				try 
				{
					// Path.Combine returns the second part unchanged when it is rooted, so an
					// absolute AppFolderName replaces the executable's directory.
					localLinkPath = Path.Combine(localDir, localLinkPath);
					localLinkPath = Path.Combine(localLinkPath, exeName);
					if (File.Exists(localLinkPath))
					{
						Process.Start(localLinkPath);
					}
					else
					{
						MessageBox.Show("\"" + localLinkPath + "\" not found!", EXENAME, MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
				}
				catch
				{
					MessageBox.Show("Error Starting \"" + Path.GetFileName(localLinkPath) + "\"!", EXENAME, MessageBoxButtons.OK, MessageBoxIcon.Error);
				}

			}
        
        /// <summary>
        /// Get the modified date of the file pointed to by the url
        /// </summary>
		private static DateTime GetLastModTime(string url)
		{
			HttpWebRequest request = (HttpWebRequest) WebRequest.Create(url);
			request.Method="HEAD";
			request.Headers.Add("Pragma: no-cache");
			HttpWebResponse response;
			try 
			{
				response = (HttpWebResponse) request.GetResponse();
			}
			catch (WebException e) 
			{
				// An error response is closed to free its connection before the exception is
				// rethrown to the caller.
				if (e.Response != null) e.Response.Close();
				Debug.WriteLine(url, "failed");
				DebugOutput(e);
				throw;
			}
			DateTime lastMod = response.LastModified;
			response.Close();
			return lastMod;
		}
		
		private static DateTime LastModFromDisk(string filePath)
		{
			// FileInfo reports a fixed placeholder time for a missing file rather than throwing.
			FileInfo fileInfo = new FileInfo(filePath);
			return fileInfo.LastWriteTime;
		}

		/// <summary>
		/// Read from the stream until you have written filePath to the local disk
		/// </summary>
		private static void CopyStreamToDisk(Stream responseStream, string filePath)
		{
			const int size = 4096;
			byte[] bytes = new byte[size];
			int n;
			// The temporary name appends a random number below 10000 and .tmp, e.g. Setup.exe
			// becomes Setup.exe4821.tmp, so the target is replaced only once the whole stream has
			// been written.
			string tempFilePath = filePath + new Random().Next(10000) + ".tmp";
			FileStream stream = File.Open(tempFilePath, FileMode.Create, FileAccess.ReadWrite);
			try
			{
				n = responseStream.Read(bytes, 0, size);
				while (n > 0)
				{
					stream.Write(bytes, 0, n);
					n = responseStream.Read(bytes, 0, size);
				}
			}
			catch
			{
				stream.Close();
				// On a read or write failure the partial temporary file is removed and the
				// existing target stays untouched.
				File.Delete(tempFilePath);
				throw;
			}
			stream.Close();
			// File.Move fails when the target exists, hence the delete first.
			if (File.Exists(filePath)) File.Delete(filePath);
			File.Move(tempFilePath, filePath);
		}
		
		/// <summary>
		/// Download the Url to a temporary file and then copy over the filePath
		/// </summary>
		private static void DownloadFile(string url, string filePath)
		{
			HttpWebRequest request = (HttpWebRequest) WebRequest.Create(url);
			request.Headers.Add("Translate: f");
			request.Headers.Add("Pragma: no-cache");
			HttpWebResponse response;
			try 
			{
				response = (HttpWebResponse) request.GetResponse();
			}
			catch (WebException e) 
			{
				if (e.Response == null)
				{
					Debug.WriteLine(url, "failed");
					DebugOutput(e);
					throw;
				}
				// Error responses are cast to HttpWebResponse here; the status text is logged and
				// the response closed before rethrowing.
				Debug.WriteLine(((HttpWebResponse) e.Response).StatusDescription, "failed");
				DebugOutput(e);
				e.Response.Close();
				Debug.WriteLine(url, "failed");
				throw;
			}
			Stream responseStream = null;
			try 
			{
				responseStream = response.GetResponseStream();
				CopyStreamToDisk(responseStream, filePath);
			}
			catch (Exception e)
			{
				Debug.WriteLine(filePath, "failed");
				DebugOutput(e);
				throw;
			}
			finally
			{
				// Stream and response are closed on success and on failure alike.
				if (responseStream != null) responseStream.Close();
				if (response != null) response.Close();
			}
			Debug.WriteLine(url, "okay");
		}
		
		/// <summary>
		/// Calls to methods marked Conditional DEBUG are dropped from builds without DEBUG, so both
		/// helpers report nothing there.
		/// </summary>
		[Conditional ("DEBUG")]
		private static void DebugShow(Exception e)
		{
			MessageBox.Show(e.Message + Environment.NewLine + 
				e.StackTrace, e.GetType().FullName);
		}
			
		[Conditional ("DEBUG")]
		private static void DebugOutput(Exception e)
		{
			Debug.WriteLine(e.Message, e.GetType().FullName);
		}
		#endregion
	}
}
