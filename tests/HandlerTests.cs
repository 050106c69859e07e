/*
 * Drives Handler directly against the FTPS server that StandIn describes. The tests cover the
 * upload's encoding and connection cleanup, refusal of an unknown certificate and an untrusted
 * server, and reading and deleting status files. They also follow status 3 to its response and run
 * the poll limit. Turning off test parallelization for the assembly keeps the session counts read
 * from /proc/net/tcp free of other tests' connections.
 */
using System;
using System.IO;
using System.Security.Authentication;
using System.Text;
using System.Xml.Linq;
using dk.talrenix.EFI.NAV.EFIHandler;
using FluentFTP;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EFI.Tests
{
	public class HandlerTests
	{
		private static readonly String g_serialNo = StandIn.Settings["CERT_SERIAL"];

		[Fact]
		public void UploadToEFI_WritesTheDocumentAsUtf8()
		{
			String l_fileName = Guid.NewGuid() + ".xml";
			// Non-ASCII letters let the byte comparison below tell UTF-8 apart from a single-byte
			// encoding.
			String l_xml = "<MFFordringOpret>Kræver æøå</MFFordringOpret>";
			// A baseline of established connections to the server's port; an equal count
			// afterwards means every connection the upload opened was closed.
			Int32 l_openSessions = StandIn.OpenSessions();

			Assert.True(StandIn.NewHandler(g_serialNo, StandIn.NewLocalFolder(), false).UploadToEFI("in", l_xml, l_fileName));

			// The data connection's own control connection is closed too.
			Assert.Equal(l_openSessions, StandIn.OpenSessions());

			Assert.Equal(Encoding.UTF8.GetBytes(l_xml), File.ReadAllBytes(StandIn.Home + "UID_" + StandIn.Settings["CERT_UID"] + "/in/" + l_fileName));
		}

		[Fact]
		public void UploadToEFI_RefusesAnUnknownSerialNoAndAnUntrustedServer()
		{
			// An unknown serial number fails with a message that names it.
			Exception l_noCertificate = Assert.ThrowsAny<Exception>(() => StandIn.NewHandler("0BAD", StandIn.NewLocalFolder(), false).UploadToEFI("in", "<x/>", "x.xml"));
			Assert.Equal("Certificate with serialno. '0BAD' not found", l_noCertificate.Message);

			// The stand-in's certificate names localhost only, so under another host name it has policy errors.
			Handler l_handler = new Handler("127.0.0.1", StandIn.Settings["FTP_PORT"], g_serialNo,
				StandIn.Settings["CERT_UID"], StandIn.NewLocalFolder(), false, StandIn.Settings["FTP_USER"], StandIn.Settings["FTP_PASSWORD"]);
			Assert.Throws<AuthenticationException>(() => l_handler.UploadToEFI("in", "<x/>", "untrusted.xml"));
			// Nothing is written to the server when the TLS handshake fails.
			Assert.False(File.Exists(StandIn.Home + "UID_" + StandIn.Settings["CERT_UID"] + "/in/untrusted.xml"));
		}

		[Fact]
		public void GetStatus123_ReadsStatus2AndDeletesItOnTheServerAndLocally()
		{
			// Both keepFiles values run. The server copy is deleted either way, while the local
			// download stays only when keepFiles is true.
			foreach (Boolean l_keepFiles in new[] { false, true })
			{
				String l_fileName = Guid.NewGuid() + ".xml";
				String l_statusName = "status_in_" + l_fileName + "_2.xml";
				String l_localFolder = StandIn.NewLocalFolder();
				StandIn.WriteOut(l_statusName, StandIn.Status("2", "F1", "F2"));
				Handler l_handler = StandIn.NewHandler(g_serialNo, l_localFolder, l_keepFiles);

				// A 10 ms pause keeps the test fast, and the log's waiting line reports that
				// value.
				Assert.True(l_handler.GetStatus123("in", l_fileName, "2", 10));

				// With two claims, " F1 OPRET AFVIST Ukendt" and " F2 OPRET AFVIST Ukendt" follow
				// the joined status and error fields.
				Assert.Equal("2FejlE7BeskedRet F1 OPRET AFVIST Ukendt F2 OPRET AFVIST Ukendt", l_handler.Result);
				Assert.Equal("2", (String)l_handler.Status2.Element("status.code"));
				Assert.Contains("Waiting 10 milliseconds...", l_handler.G_LogString);
				Assert.False(File.Exists(StandIn.Home + "out/" + l_statusName));
				Assert.Equal(l_keepFiles, File.Exists(l_localFolder + l_statusName));
			}
		}

		[Fact]
		public void GetStatus123_Status3FetchesTheResponseItNames()
		{
			String l_fileName = Guid.NewGuid() + ".xml";
			StandIn.WriteOut("status_in_" + l_fileName + "_3.xml", StandIn.Status3("response_" + l_fileName));
			StandIn.WriteOut("response_" + l_fileName, StandIn.Status("4", "F9"));
			Handler l_handler = StandIn.NewHandler(g_serialNo, StandIn.NewLocalFolder(), false);
			// The baseline is taken after construction, so the comparison covers both downloads,
			// the status 3 file and the response it names.
			Int32 l_openSessions = StandIn.OpenSessions();

			Assert.True(l_handler.GetStatus123("in", l_fileName, "3", 0));

			Assert.Equal(l_openSessions, StandIn.OpenSessions());

			Assert.Equal("response_" + l_fileName, (String)l_handler.Status3.Element("file").Element("response").Element("filename"));
			Assert.Equal("4", (String)l_handler.Status4.Element("status.code"));
			Assert.Equal("4FejlE7BeskedRet F9 OPRET AFVIST Ukendt", l_handler.Result);
			// The response file is deleted from the server's out folder once read.
			Assert.False(File.Exists(StandIn.Home + "out/response_" + l_fileName));
		}

		[Fact]
		public void GetStatus123_Status3WithABadResponseNameThrows()
		{
			String l_fileName = Guid.NewGuid() + ".xml";
			// A response name with a path component is refused with a message that quotes it.
			StandIn.WriteOut("status_in_" + l_fileName + "_3.xml", StandIn.Status3("../x"));
			Exception l_exception = Assert.ThrowsAny<Exception>(() => StandIn.NewHandler(g_serialNo, StandIn.NewLocalFolder(), false).GetStatus123("in", l_fileName, "3", 0));
			Assert.Equal("Invalid filename '../x'", l_exception.Message);

			// A status 3 file without response/filename elements throws NullReferenceException.
			StandIn.WriteOut("status_in_" + l_fileName + "_3.xml", "<Status><file/></Status>");
			Assert.Throws<NullReferenceException>(() => StandIn.NewHandler(g_serialNo, StandIn.NewLocalFolder(), false).GetStatus123("in", l_fileName, "3", 0));
		}

		[Fact]
		public void GetStatus123_AMissingStatusFileThrowsAndThe27thPollFetchesStatus0BeforeTheLimitEndsIt()
		{
			String l_fileName = Guid.NewGuid() + ".xml";
			Handler l_handler = StandIn.NewHandler(g_serialNo, StandIn.NewLocalFolder(), false);
			// Each of 26 polls finds no status file and throws FtpCommandException; the Handler
			// keeps its poll count across these calls.
			for (Int32 l_poll = 1; l_poll <= 26; l_poll++)
			{
				Assert.Throws<FtpCommandException>(() => l_handler.GetStatus123("in", l_fileName, "1", 0));
			}
			// A status 0 file appears before the 27th poll; that poll loads it into Status0 yet
			// still throws, because the requested status 1 is absent.
			StandIn.WriteOut("status_in_" + l_fileName + "_0.xml", StandIn.Status("0"));
			Assert.Throws<FtpCommandException>(() => l_handler.GetStatus123("in", l_fileName, "1", 0));
			Assert.Equal("0", (String)l_handler.Status0.Element("status.code"));
			// The 28th call is past the limit and throws the limit's message instead of polling
			// again.
			Exception l_exception = Assert.ThrowsAny<Exception>(() => l_handler.GetStatus123("in", l_fileName, "1", 0));
			Assert.Equal("Stausfilen bliv ikke fundet på ftp i tide.", l_exception.Message);
		}
	}
}
