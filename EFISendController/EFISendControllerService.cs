using System;
using System.ServiceModel;
using System.Xml.Linq;
using dk.talrenix.EFI.NAV.EFIHandler;
using FluentFTP;

namespace EFISendController
{
	/// <summary>
	/// The service behind IEFISendController: each call hands its arguments to a new Handler.
	/// </summary>
	[ServiceBehavior(IncludeExceptionDetailInFaults = true)]
	public class EFISendControllerService : IEFISendController
	{
		// The pause before each status 2 poll, in milliseconds.
		private const Int32 g_pause = 5000;

		/// <summary>
		/// Uploads the document and waits for its status 2, which it returns.
		/// </summary>
		public XElement SendMFFordringOpret(String fileName, String ftpAdress, String ftpPort, String certificatSerialNo, String certificateUID, String document, String ftpFolder, String localDownloadFolder, Boolean keepFiles, String ftpUsername, String ftpPassword)
		{
			Handler l_handler = new Handler(ftpAdress, ftpPort, certificatSerialNo, certificateUID, localDownloadFolder, keepFiles, ftpUsername, ftpPassword);
			l_handler.UploadToEFI(ftpFolder, document, fileName);
			Boolean l_found = false;
			while (!l_found)
			{
				try
				{
					l_found = l_handler.GetStatus123(ftpFolder, fileName, "2", g_pause);
				}
				catch (FtpCommandException)
				{
					// The status file is not on the server yet; GetStatus123 ends the wait at its retry limit.
				}
			}
			return l_handler.Status2;
		}

		/// <summary>
		/// Fetches status statusNo once and returns its result.
		/// </summary>
		public String GetMFFordringOpretStatus(String fileName, String ftpAdress, String ftpPort, String certificatSerialNo, String certificateUID, String statusNo, String ftpFolder, String localDownloadFolder, Boolean keepFiles, String ftpUsername, String ftpPassword)
		{
			Handler l_handler = new Handler(ftpAdress, ftpPort, certificatSerialNo, certificateUID, localDownloadFolder, keepFiles, ftpUsername, ftpPassword);
			l_handler.GetStatus123(ftpFolder, fileName, statusNo, g_pause);
			return l_handler.Result;
		}
	}
}
