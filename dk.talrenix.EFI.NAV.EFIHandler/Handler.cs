using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using FluentFTP;
using System.Security.Authentication;
using System.Xml.Linq;

namespace dk.talrenix.EFI.NAV.EFIHandler
{
	public class Handler
	{
		/// <summary>
		/// Holds the values collected by the most recent successful ReadStatus call, which replaces
		/// the whole list rather than appending to it.
		/// </summary>
		List<String> g_result = new List<String> { };

		/// <summary>
		/// Grows with every OutputWriteLine call for the life of the object and is never cleared,
		/// so it holds the log of all uploads and polls made through this instance.
		/// </summary>
		String g_logString = "";

		/// <summary>
		/// Threshold for the poll counter g_retry; the comment inside GetStatus123 traces how calls
		/// 27 and 28 behave.
		/// </summary>
		private const Int32 g_retries = 27;
		/// <summary>
		/// Loaded once by GetCertificate and then reused by every later connection from this
		/// instance.
		/// </summary>
		private X509Certificate2 g_x509Certificate;
		private String g_EFIHostName;
		private String g_ftpPort;
		private String g_certificateSerialNo;
		private String g_certificateUID;
		private String g_localDownloadFolder;
		private Boolean g_keepFiles;
		private String g_username;
		private String g_password;
		private Int32 g_retry;
		/// <summary>
		/// Each field stays null until ReadStatus parses a file for that status number; a later
		/// read of the same number replaces it.
		/// </summary>
		private XElement g_Status0;
		private XElement g_Status1;
		private XElement g_Status2;
		private XElement g_Status3;
		private XElement g_Status4;
		public XElement Status0 { get { return g_Status0; } }
		public XElement Status1 { get { return g_Status1; } }
		public XElement Status2 { get { return g_Status2; } }
		public XElement Status3 { get { return g_Status3; } }
		public XElement Status4 { get { return g_Status4; } }

		/// <summary>
		/// Joins the entries with no separator, so entries "A" and "B" give "AB"; an empty list
		/// gives "".
		/// </summary>
		public string Result
		{
			get {
				string str = "";
				foreach (string val in g_result)
				{
					str = str + val;
				}
				return str;
			}
		}

		public string G_LogString
		{
			get { return g_logString; }
		}

		/// <summary>
		/// Only stores settings; no certificate lookup or connection happens until the first upload
		/// or status call.
		/// </summary>
		public Handler(String p_EFIHostName, String p_ftpPort,
			String p_certificateSerialNo, String p_certificateUID,
			String p_localDownloadFolder, Boolean p_KeepFiles, String p_Username, String p_Password)
		{
			g_EFIHostName = p_EFIHostName;
			g_ftpPort = p_ftpPort;
			g_certificateSerialNo = p_certificateSerialNo;
			g_certificateUID = p_certificateUID;
			g_localDownloadFolder = p_localDownloadFolder;
			g_keepFiles = p_KeepFiles;
			g_username = p_Username;
			g_password = p_Password;
			this.OutputWriteLine("Handler Constructed");
			this.OutputWriteLine("g_username: " + g_username);
			this.OutputWriteLine("g_password: ********");
		}

		/// <summary>
		/// Builds an absolute server path; UID "AB12" and folder "in" give "/UID_AB12/in/".
		/// </summary>
		String GetEFIUploadDirectory(String p_UID, String p_EFIDir)
		{
			return "/UID_" + p_UID + "/" + p_EFIDir + "/";
		}

		/// <summary>
		/// Lazy: the store is searched only while g_x509Certificate is null. Find with validOnly
		/// false also matches expired or untrusted certificates. An empty match makes the [0] index
		/// throw, and that exception becomes the "not found" message. Close is reached only when a
		/// certificate was found.
		/// </summary>
		private void GetCertificate()
		{
			if (g_x509Certificate == null)
			{
				X509Store l_store = new X509Store(StoreName.My, StoreLocation.LocalMachine);

				l_store.Open(OpenFlags.ReadOnly);
				try
				{
					g_x509Certificate = l_store.Certificates.Find(
						X509FindType.FindBySerialNumber, g_certificateSerialNo, false)[0];
				}
				catch (Exception)
				{
					throw new Exception("Certificate with serialno. '" + g_certificateSerialNo + "' not found");
				}
				l_store.Close();
			}
		}

		/// <summary>
		/// Returns the 8 characters that follow the last "UID:"; "CN=x, UID:12345678" gives
		/// "12345678". It returns "" only when the last "UID" starts at index 0.
		/// </summary>
		private string GetUidFromSubject(string subject)
		{
			string UID = "";
			if (subject.LastIndexOf("UID") != 0)
			{
				UID = subject.Substring(subject.LastIndexOf("UID:") + 4, 8);
			}
			return UID;
		}
	   
		/// <summary>
		/// Upload til EFI
		/// </summary>
		/// <param name="p_EFIDir"></param>
		/// <param name="p_xmlString"></param>
		/// <returns></returns>
		public Boolean UploadToEFI(String p_EFIDir, String p_xmlString, String p_FileName)
		{
			// Writes p_xmlString as a file named p_FileName into /UID_<uid>/<p_EFIDir>/ over
			// explicit FTPS (TLS 1.2) with the client certificate. It also resets the poll budget
			// that later GetStatus123 calls use.
			OutputWriteLine("==================================");
			OutputWriteLine("Upload to EFI folder: " + p_EFIDir);
			OutputWriteLine(DateTime.Now.ToLongTimeString());

			// Logs the name of the enum member, not the protocol setting actually in effect.
			OutputWriteLine("SecurityProtocolType: " + SecurityProtocolType.SystemDefault);

			g_retry = 0;

			Boolean l_OK = false;
			FtpClient conn = new FtpClient();
			try
			{
				GetCertificate();

				// The directory uses the configured g_certificateUID, not a value read from the
				// certificate's subject.
				String l_EFIUploadDir = GetEFIUploadDirectory(g_certificateUID, p_EFIDir);

				OutputWriteLine("g_certificatSerialNo: " + g_certificateSerialNo);
				OutputWriteLine("UID: " + g_certificateUID);
				OutputWriteLine("g_x509Certificate.SubjectName: " + g_x509Certificate.SubjectName.Name);
				OutputWriteLine("l_EFIUploadDir: " + l_EFIUploadDir);
				OutputWriteLine("g_EFIHostName: " + g_EFIHostName);
				OutputWriteLine("g_ftpPort: " + g_ftpPort);
				OutputWriteLine("g_username: " + g_username);
				OutputWriteLine("g_password: ********");

				// 90 000 ms, i.e. 90 seconds.
				conn.ReadTimeout = 90000;
				conn.Host = g_EFIHostName;
				// A non-numeric port makes Parse throw; the catch below logs the exception and
				// rethrows it.
				conn.Port = Int32.Parse(g_ftpPort);
				conn.Credentials = new NetworkCredential(g_username, g_password);
				conn.SslProtocols = SslProtocols.Tls12;
				conn.EnableThreadSafeDataConnections = true;
				conn.EncryptionMode = FtpEncryptionMode.Explicit;

				// The server certificate is accepted only when TLS reports no policy errors; see
				// OnValidateCertificate.
				conn.ValidateCertificate +=
				new FtpSslValidation(OnValidateCertificate);

				conn.ClientCertificates.Add(g_x509Certificate);
				conn.Connect();

				OutputWriteLine(l_EFIUploadDir);

				// Binary mode sends the writer's bytes unchanged, with no line-ending conversion.
				using (Stream ostream = conn.OpenWrite(l_EFIUploadDir + p_FileName, FtpDataType.Binary))
				{
					// Without an explicit encoding the StreamWriter writes UTF-8 without a byte
					// order mark. Close below flushes its buffer; without it, buffered text would
					// never reach the server.
					StreamWriter writer = new StreamWriter(ostream);
					try
					{
						writer.Write(p_xmlString);
					}
					catch (Exception exp)
					{
						throw exp;
					}
					finally
					{
						// These trace lines go to the console, not to g_logString.
						Console.WriteLine("writer.Close()");
						writer.Close();
						Console.WriteLine("ostream.Close()");
						// FtpDataStream's own Close reads the transfer's reply and closes the connection
						// that EnableThreadSafeDataConnections opened for it; Stream.Close does neither.
						((FtpDataStream)ostream).Close();
						Console.WriteLine("reader.Close()");
					}
				}
				conn.Disconnect();
				
				OutputWriteLine("XML Uploadet to EFI:" + l_EFIUploadDir + p_FileName);

				// Failures leave by the rethrow in the catch, so this method returns true or
				// throws and never returns false.
				l_OK = true;
			}
			catch (Exception exp)
			{
				OutputWriteLine(exp.Message);
				OutputWriteLine(exp.StackTrace);
				throw exp;
			}
			finally
			{
				// Closes the connection that an exception left open.
				conn.Dispose();
			}
			OutputWriteLine("Hej");

			return l_OK;
		}

		/// <summary>
		/// Henter status.
		/// </summary>
		/// <param name="p_EFIDir"></param>
		/// <param name="p_fileName"></param>
		/// <param name="p_StatusNo"></param>
		public Boolean GetStatus123(String p_EFIDir, String p_fileName, String p_StatusNo, Int32 p_sleep)
		{
			// Downloads /out/status_<p_EFIDir>_<p_fileName>_<p_StatusNo>.xml into
			// g_localDownloadFolder, deletes it on the server and parses it with ReadStatus.
			// Status "3" also fetches the status 4 file it names. Any failure is logged and
			// rethrown.
			OutputWriteLine("==================================");
			OutputWriteLine("GetStatus_" + p_StatusNo);
			OutputWriteLine(DateTime.Now.ToLongTimeString());

			// Only status "2" waits p_sleep milliseconds before polling; every other status is
			// fetched at once.
			if (p_StatusNo == "2")
			{
				OutputWriteLine("Waiting " + p_sleep + " milliseconds...");
				System.Threading.Thread.Sleep(p_sleep);
			}

			Boolean l_StatusFound = false;

			// g_retry is only reset by UploadToEFI, so the count runs across all status polls
			// after one upload. With g_retries = 27, calls 1 to 26 poll normally; call 27 first
			// fetches status 0, through a call of its own that counts 28 and is let through, and
			// then still tries the requested status; any later call throws.
			if (((g_retry = g_retry + 1) >= g_retries))
			{
				if (g_retry==g_retries)
				{
					//prøv disse for skat:
					l_StatusFound = GetStatus123(p_EFIDir, p_fileName, "0", p_sleep);
				}
				else if (g_retry > g_retries + 1)
				{
					throw new Exception("Stausfilen bliv ikke fundet på ftp i tide.");
				}
			}

			FtpClient conn = new FtpClient();
			try
			{
				// This setting is process-wide, so it also applies to other .NET networking in the
				// same process.
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

				GetCertificate();

				String out_dir = GetOutDirectory();

				conn.ReadTimeout = 90000;
				conn.Host = g_EFIHostName;
				conn.Port = Int32.Parse(g_ftpPort);
				conn.Credentials = new NetworkCredential(g_username, g_password);
				conn.SslProtocols = SslProtocols.Tls12;
				conn.EnableThreadSafeDataConnections = true;
				conn.EncryptionMode = FtpEncryptionMode.Explicit;

				conn.ValidateCertificate +=
					new FtpSslValidation(OnValidateCertificate);

				conn.ClientCertificates.Add(g_x509Certificate);
				conn.Connect();

				conn.SetWorkingDirectory(out_dir);

				// p_EFIDir "in", p_fileName "abc" and status "1" give "status_in_abc_1.xml".
				string l_localFilename = "status_" + p_EFIDir+'_'+  p_fileName + "_" + p_StatusNo +".xml";

				OutputWriteLine(out_dir + l_localFilename);

				using (Stream istream = conn.OpenRead(out_dir + l_localFilename, FtpDataType.Binary))
				{
					// The folder is joined by plain concatenation, so g_localDownloadFolder must
					// end with a path separator. FileMode.Create overwrites a file left from an
					// earlier poll.
					using (FileStream ostream = new FileStream(g_localDownloadFolder + l_localFilename, FileMode.Create, FileAccess.Write))
					{
						// Copies in 8 KB chunks until Read returns 0 at end of stream.
						byte[] bytes = new byte[8192];
						int length;

						while ((length = istream.Read(bytes, 0, bytes.Length)) > 0)
						{
							ostream.Write(bytes, 0, length);
						}
						// Closes the data connection's own FTP connection too, as in UploadToEFI.
						((FtpDataStream)istream).Close();
						ostream.Close();
					}
				}

				//delete - via EFIhandler objekt
				conn.DeleteFile(out_dir + l_localFilename);
				//close object
				conn.Disconnect();

				// ReadStatus replaces g_result, so Result always reflects the last status file
				// read. When status 3 leads to status 4 below, the status 3 result is overwritten.
				ReadStatus(g_localDownloadFolder + l_localFilename, p_StatusNo);

				//Status 4 skal hentes HVIS status 3 returneret. inddrivelse henter status 4, tilbagekald henter status 3
				if (p_StatusNo == "3")
				{
					//hent status 4
					GetStatus4(p_EFIDir, GetFileNameFromStatus3(g_localDownloadFolder + l_localFilename), "4");
				}

				// Local files are deleted only after both ReadStatus and any status 4 fetch
				// succeed; on an exception they stay on disk.
				if (!g_keepFiles)
				{
					FileInfo fi = new FileInfo(g_localDownloadFolder + l_localFilename);
					fi.Delete();
				}

				// Overwrites any result of the recursive status 0 call above, so the return value
				// reflects only the requested status.
				l_StatusFound = true;
			}
			catch (Exception exp)
			{
				OutputWriteLine(exp.Message);
				throw exp;
			}
			finally
			{
				// Closes the connection that an exception left open.
				conn.Dispose();
			}
			return l_StatusFound;
		}

		/// <summary>
		/// Loads the XML and stores it in the field matching p_StatusNo. It then gathers, in this
		/// fixed order, every status.code, FejlTekst, error.code, error.message and
		/// error.resolution value, then one line per MFAktionStruktur. A load or parse failure
		/// leaves g_result unchanged.
		/// </summary>
		private String ReadStatus(String p_localFilename, String p_StatusNo)
		{
			List<String> l_result = new List<String> {};

			try
			{
				XNamespace l_kontekstNamespace = "http://rep.oio.dk/skat.dk/basis/kontekst/xml/schemas/2006/09/01/";
				XNamespace l_efiWsNamespace = "urn:oio:skat:efi:ws:1.0.1";
				XNamespace l_efiNamespace = "urn:oio:skat:efi:1.0.0";

				//LÆSER XML
				XElement l_Status = XElement.Load(p_localFilename);
					// Status numbers other than "0" to "4" are still parsed but not kept in any
					// Status field.
					if (p_StatusNo == "0")
					{
						g_Status0 = l_Status;
					}
					else if (p_StatusNo == "1")
					{
						g_Status1 = l_Status;
					}
					else if (p_StatusNo == "2")
					{
						g_Status2 = l_Status;
					}
					else if (p_StatusNo == "3")
					{
						g_Status3 = l_Status;
					}
					else if (p_StatusNo == "4")
					{
						g_Status4 = l_Status;
					}
				//Status.Code
				IEnumerable<String> result1 = 
				from el in l_Status.Descendants("status.code")
				select el.Value;
					// Descendants with a plain string name matches only elements in no namespace,
					// unlike the namespaced lookups below.
					foreach (String am in result1)
					{
						OutputWriteLine("Status.Code : " + am);
						l_result.Add(am);
					}

					//FejlTekst
					IEnumerable<String> result2 =
					from el in l_Status.Descendants(l_kontekstNamespace + "FejlTekst")
					select el.Value;
					foreach (String am in result2)
					{
						OutputWriteLine(am);
						l_result.Add(am);
					}

					//error.code
					IEnumerable<String> result3 =
					from el in l_Status.Descendants("error.code")
					select el.Value;
					foreach (String am in result3)
					{
						OutputWriteLine(am);
						l_result.Add(am);
					}

					//ERROR.MESSAGE
					IEnumerable<String> result4 =
					from el in l_Status.Descendants("error.message")
					select el.Value;
					foreach (String am in result4)
					{
						OutputWriteLine(am);
						l_result.Add(am);
					}
					//ERROR.RESOLUTION
					IEnumerable<String> result5 =
					from el in l_Status.Descendants("error.resolution")
					select el.Value;
					foreach (String result in result5)
					{
						OutputWriteLine(result);
						l_result.Add(result);
					}

					IEnumerable<XElement> result6 =
					from el in l_Status.Descendants(l_efiWsNamespace+"MFAktionStruktur")
					select el;
					// Each MFAktionStruktur gives one entry with every value prefixed by a space:
					// identifier "A", action "B" and status "C" give " A B C".
					foreach (XElement el in result6)
					{
						IEnumerable<String> FordringId =
						from el1 in el.Descendants(l_efiNamespace + "FordringInddrivelseFordringIdentifikator")
						select el1.Value;

						//ModtagFordringAktionKode
						IEnumerable<String> ModtagFordringAktionKode =
						from el1 in el.Descendants(l_efiNamespace + "ModtagFordringAktionKode")
						select el1.Value;

						//ModtagFordringAktionStatusKode
						IEnumerable<String> ModtagFordringAktionStatusKode =
						from el1 in el.Descendants(l_efiNamespace + "ModtagFordringAktionStatusKode")
						select el1.Value;

						//ModtagFordringAktionAfvistTekst
						IEnumerable<String> ModtagFordringAktionAfvistTekst =
						from el1 in el.Descendants(l_efiNamespace + "ModtagFordringAktionAfvistTekst")
						select el1.Value;

						String str="";
						foreach (String am in FordringId)
						{
							str = str + " " + am;
						}
						foreach (String am in ModtagFordringAktionKode)
						{
							str = str + " " + am;
						}
						foreach (String am in ModtagFordringAktionStatusKode)
						{
							str = str + " " + am;
						}
						foreach (String am in ModtagFordringAktionAfvistTekst)
						{
							str = str + " " + am;
						}
						OutputWriteLine("str:" + str);
						l_result.Add(str);
					}
			}
			catch (Exception exp)
			{
				OutputWriteLine(exp.Message);
				throw exp;
			}
			// Assigned only after the whole parse succeeded, so Result never holds a partial list.
			g_result = l_result;
			return Result;
		}

		//PRivate function that downloads status4.
		private String GetStatus4(String p_EFIDir, String p_fileName, String p_StatusNo)
		{
			// Fetches the file whose name status 3 reported, from the /out/ working directory,
			// parses it as status "4" and deletes it on the server. It returns "" on success and
			// otherwise throws; it does not count toward g_retry.
			FtpClient conn = new FtpClient();
			try
			{
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

				OutputWriteLine("==================================");
				OutputWriteLine("GetStatus_" + p_StatusNo);
				OutputWriteLine(DateTime.Now.ToLongTimeString());

				GetCertificate();

				String out_dir = GetOutDirectory();

				// 190 000 ms, about twice the 90 s used for the other transfers.
				conn.ReadTimeout = 190000;
				conn.Host = g_EFIHostName;
				conn.Port = Int32.Parse(g_ftpPort);
				conn.Credentials = new NetworkCredential(g_username, g_password);
				conn.SslProtocols = SslProtocols.Tls12;
				conn.EnableThreadSafeDataConnections = true;
				conn.EncryptionMode = FtpEncryptionMode.Explicit;

				conn.ValidateCertificate +=
					new FtpSslValidation(OnValidateCertificate);

				conn.ClientCertificates.Add(g_x509Certificate);
				conn.Connect();

				conn.SetWorkingDirectory(out_dir);

				// GetLocalFileName rejects any name that carries a directory part, so the written
				// file stays directly inside g_localDownloadFolder.
				string l_localFilename = g_localDownloadFolder + GetLocalFileName(p_fileName);
				
				OutputWriteLine(p_fileName);
				OutputWriteLine(l_localFilename);

				// The relative name resolves against the /out/ working directory set above.
				using (Stream istream = conn.OpenRead(p_fileName, FtpDataType.Binary))
				{
					using (FileStream ostream = new FileStream(l_localFilename, FileMode.Create, FileAccess.Write))
					{
						byte[] bytes = new byte[8192];
						int length;

						while ((length = istream.Read(bytes, 0, bytes.Length)) > 0)
						{
							ostream.Write(bytes, 0, length);
						}
						((FtpDataStream)istream).Close();
						ostream.Close();
					}
				}

				//delete - via EFIhandler objekt
				conn.DeleteFile(p_fileName);
				//close object
				conn.Disconnect();

				// Sets g_Status4 and replaces g_result, overwriting the status 3 result.
				this.ReadStatus(l_localFilename, p_StatusNo);

				FileInfo fi;
				if (!g_keepFiles)
				{
					fi = new FileInfo(l_localFilename);
					fi.Delete();
				}
				
			}
			catch (Exception e)
			{
				throw e;
			}
			finally
			{
				// Closes the connection that an exception left open.
				conn.Dispose();
			}
			
			return "";
		}

		/// <summary>
		/// Path.GetFileName drops everything up to the last separator, so "a/b.xml" yields "b.xml",
		/// which differs from the input and throws. "." and ".." are checked on their own because
		/// GetFileName returns them unchanged.
		/// </summary>
		private static String GetLocalFileName(String p_fileName)
		{
			if (String.IsNullOrEmpty(p_fileName) || p_fileName == "." || p_fileName == ".."
				|| Path.GetFileName(p_fileName) != p_fileName)
			{
				throw new Exception("Invalid filename '" + p_fileName + "'");
			}
			return p_fileName;
		}

		//PRivate function
		private String GetFileNameFromStatus3(String p_Status3)
		{
			// Expects root > file > response > filename with no namespace. Element returns null
			// when a child is missing, so the next .Element or .Value throws; the catch logs and
			// rethrows it.
			String l_fileName = "";
			try
			{
				OutputWriteLine("=====================================");
				OutputWriteLine("Get filename of Status 3");
				OutputWriteLine(p_Status3);

				//LÆSER XML
				OutputWriteLine("Load from file");
				XElement l_Status = XElement.Load(p_Status3, LoadOptions.None);
				l_fileName = l_Status.Element("file").Element("response").Element("filename").Value;

				OutputWriteLine("Filename in Status3 = " + l_fileName);
			}
			catch (Exception e)
			{
				OutputWriteLine(e.Message);
				throw e;
			}
			return l_fileName;
		}

		/// <summary>
		/// Generic callback routine for FTP_SSL (server-call: conn.ClientCertificates.Add(GetCertificate());)
		/// </summary>
		/// <param name="client"></param>
		/// <param name="e"></param>
		private void OnValidateCertificate
			(FtpClient client, FtpSslValidationEventArgs e)
		{
			// Any policy error, such as a name mismatch, chain error or missing certificate,
			// rejects the server certificate.
			if (e.PolicyErrors != System.Net.Security.SslPolicyErrors.None)
			{
				e.Accept = false;
				return;
			}
			e.Accept = true;
		}

		/// <summary>
		/// Status and response files are always read from this fixed server directory.
		/// </summary>
		String GetOutDirectory()
		{
			return "/out/";
		}

		private void OutputWriteLine(String p_Line)
		{
			// Each entry is preceded by a newline, so the log begins with an empty line.
			g_logString = g_logString + Environment.NewLine + p_Line;
		}
	}
}
