using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using EFISendController;

namespace EFISendControllerExample
{
	/// <summary>
	/// Calls the EFISendController service as its callers do, with the FTPS stand-in's settings (stubs/ftps.env):
	/// EFISendControllerExample.exe documentFile statusNo [serviceAddress]
	/// </summary>
	public class Program
	{
		public static void Main(String[] p_args)
		{
			Dictionary<String, String> l_settings = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ftps.env"))
				.Where(l_line => l_line.Contains("=") && !l_line.StartsWith("#"))
				.ToDictionary(l_line => l_line.Split('=')[0], l_line => l_line.Split('=')[1]);
			String l_address = p_args.Length > 2 ? p_args[2] : "http://localhost:8733/EFISendController/";
			String l_fileName = Path.GetFileName(p_args[0]);
			// SendMFFordringOpret waits for status 2 through up to 27 polls, a few seconds apart.
			BasicHttpBinding l_binding = new BasicHttpBinding { SendTimeout = TimeSpan.FromMinutes(5) };
			EFISendControllerClient l_client = new EFISendControllerClient(l_binding, new EndpointAddress(l_address));

			Console.WriteLine(l_client.SendMFFordringOpret(l_fileName, "localhost", l_settings["FTP_PORT"], l_settings["CERT_SERIAL"], l_settings["CERT_UID"],
				File.ReadAllText(p_args[0]), "in", Path.GetTempPath(), false, l_settings["FTP_USER"], l_settings["FTP_PASSWORD"]));
			Console.WriteLine("Status " + p_args[1] + ": " + l_client.GetMFFordringOpretStatus(l_fileName, "localhost", l_settings["FTP_PORT"], l_settings["CERT_SERIAL"], l_settings["CERT_UID"],
				p_args[1], "in", Path.GetTempPath(), false, l_settings["FTP_USER"], l_settings["FTP_PASSWORD"]));
			l_client.Close();
		}
	}
}
