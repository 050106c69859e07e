using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using dk.talrenix.EFI.NAV.EFIHandler;

namespace EFI.Tests
{
	/// <summary>
	/// The running FTPS stand-in (stubs/start.sh): its settings, and its out/ folder written as EFI would.
	/// </summary>
	static class StandIn
	{
		public static readonly Dictionary<String, String> Settings = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ftps.env"))
			.Where(l_line => l_line.Contains("=") && !l_line.StartsWith("#"))
			.ToDictionary(l_line => l_line.Split('=')[0], l_line => l_line.Split('=')[1]);

		public static String Home { get { return Settings["FTP_HOME"] + "/"; } }

		public static String NewLocalFolder()
		{
			String l_folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + "/";
			Directory.CreateDirectory(l_folder);
			return l_folder;
		}

		public static Handler NewHandler(String p_serialNo, String p_localFolder, Boolean p_keepFiles)
		{
			return new Handler("localhost", Settings["FTP_PORT"], p_serialNo, Settings["CERT_UID"], p_localFolder, p_keepFiles, Settings["FTP_USER"], Settings["FTP_PASSWORD"]);
		}

		/// <summary>
		/// The FTP sessions that this machine holds open to the stand-in: its established TCP connections in /proc/net/tcp.
		/// </summary>
		public static Int32 OpenSessions()
		{
			String l_port = ":" + Int32.Parse(Settings["FTP_PORT"]).ToString("X4");
			return File.ReadAllLines("/proc/net/tcp").Select(l_line => l_line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
				.Count(l_fields => l_fields[2].EndsWith(l_port) && l_fields[3] == "01");
		}

		public static void WriteOut(String p_name, String p_xml)
		{
			File.WriteAllText(Home + "out/" + p_name, p_xml);
		}

		/// <summary>
		/// A status file with a status code, a FejlTekst, an error and one MFAktionStruktur per claim id.
		/// </summary>
		public static String Status(String p_code, params String[] p_claimIds)
		{
			return "<Status xmlns:k='http://rep.oio.dk/skat.dk/basis/kontekst/xml/schemas/2006/09/01/' xmlns:ws='urn:oio:skat:efi:ws:1.0.1' xmlns:e='urn:oio:skat:efi:1.0.0'>"
				+ "<status.code>" + p_code + "</status.code><k:FejlTekst>Fejl</k:FejlTekst>"
				+ "<error.code>E7</error.code><error.message>Besked</error.message><error.resolution>Ret</error.resolution>"
				+ String.Concat(p_claimIds.Select(l_id => "<ws:MFAktionStruktur><e:FordringInddrivelseFordringIdentifikator>" + l_id
					+ "</e:FordringInddrivelseFordringIdentifikator><e:ModtagFordringAktionKode>OPRET</e:ModtagFordringAktionKode>"
					+ "<e:ModtagFordringAktionStatusKode>AFVIST</e:ModtagFordringAktionStatusKode>"
					+ "<e:ModtagFordringAktionAfvistTekst>Ukendt</e:ModtagFordringAktionAfvistTekst></ws:MFAktionStruktur>"))
				+ "</Status>";
		}

		public static String Status3(String p_responseFileName)
		{
			return "<Status><file><response><filename>" + p_responseFileName + "</filename></response></file></Status>";
		}
	}
}
