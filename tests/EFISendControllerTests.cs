/*
 * Runs the WCF service in-process on its own port and calls it through the generated client
 * against the FTPS server that StandIn describes. The tests check three things: the
 * upload-then-poll path, the status 3 result, and that a Handler exception reaches the caller as a
 * fault. Each test gets a new host and client, and Dispose shuts both down.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using EFISendController;
using Xunit;

namespace EFI.Tests
{
	public class EFISendControllerTests : IDisposable
	{
		private const String g_address = "http://localhost:8734/EFISendControllerTests/";
		/// <summary>
		/// The field initializer runs for each test instance xUnit creates, so every test opens a
		/// fresh host; Dispose closes it again, freeing the address for the next test.
		/// </summary>
		private readonly ServiceHost g_host = Program.Open(g_address);
		private readonly EFISendControllerClient g_client = new EFISendControllerClient(new BasicHttpBinding(), new EndpointAddress(g_address));

		public void Dispose()
		{
			// Abort drops the client channel without the closing handshake, so disposal does not
			// throw when the channel is faulted.
			g_client.Abort();
			g_host.Close();
		}

		[Fact]
		public async Task SendMFFordringOpret_UploadsAndPollsUntilStatus2Arrives()
		{
			String l_fileName = Guid.NewGuid() + ".xml";
			// The test expects the upload at this path on the server's disk: the user home, then a
			// UID_ folder named from CERT_UID, then the ftpFolder argument "in".
			String l_uploaded = StandIn.Home + "UID_" + StandIn.Settings["CERT_UID"] + "/in/" + l_fileName;
			// As EFI would: the status 2 file comes a while after the document, later than the service's first poll.
			Task l_efi = Task.Run(() =>
			{
				// The writer waits up to 60 s for the upload and then 7 s more, longer than the
				// service's 5000 ms pause, so the service polls before the status file exists.
				SpinWait.SpinUntil(() => File.Exists(l_uploaded), 60000);
				Thread.Sleep(7000);
				StandIn.WriteOut("status_in_" + l_fileName + "_2.xml", StandIn.Status("2", "F1"));
			});

			XElement l_status2 = g_client.SendMFFordringOpret(l_fileName, "localhost", StandIn.Settings["FTP_PORT"], StandIn.Settings["CERT_SERIAL"], StandIn.Settings["CERT_UID"],
				"<MFFordringOpret/>", "in", StandIn.NewLocalFolder(), false, StandIn.Settings["FTP_USER"], StandIn.Settings["FTP_PASSWORD"]);

			// Awaiting lets any exception thrown inside the writer task fail the test.
			await l_efi;
			Assert.Equal("<MFFordringOpret/>", File.ReadAllText(l_uploaded));
			// Status 2 comes back as the status file's XElement, so the claim id F1 is found by
			// its namespaced element name.
			Assert.Equal("F1", l_status2.Descendants(XName.Get("FordringInddrivelseFordringIdentifikator", "urn:oio:skat:efi:1.0.0")).Single().Value);
		}

		[Fact]
		public void GetMFFordringOpretStatus_ReturnsTheResultOfStatus3sResponse()
		{
			String l_fileName = Guid.NewGuid() + ".xml";
			// Status 3 names a response file, and that response holds status 4 with claim F9; the
			// service returns the Result built from it.
			StandIn.WriteOut("status_in_" + l_fileName + "_3.xml", StandIn.Status3("response_" + l_fileName));
			StandIn.WriteOut("response_" + l_fileName, StandIn.Status("4", "F9"));

			String l_result = g_client.GetMFFordringOpretStatus(l_fileName, "localhost", StandIn.Settings["FTP_PORT"], StandIn.Settings["CERT_SERIAL"], StandIn.Settings["CERT_UID"],
				"3", "in", StandIn.NewLocalFolder(), false, StandIn.Settings["FTP_USER"], StandIn.Settings["FTP_PASSWORD"]);

			// Result joins status code, FejlTekst, error code, message and resolution without
			// separators (4, Fejl, E7, Besked, Ret), then appends each claim's id, action, status
			// and rejection text after spaces.
			Assert.Equal("4FejlE7BeskedRet F9 OPRET AFVIST Ukendt", l_result);
		}

		[Fact]
		public void SendMFFordringOpret_FaultsForAnUnknownSerialNo()
		{
			// IncludeExceptionDetailInFaults on the service puts the Handler's exception message
			// into the fault, so the client can see the missing certificate's text.
			FaultException l_fault = Assert.ThrowsAny<FaultException>(() => g_client.SendMFFordringOpret("x.xml", "localhost", StandIn.Settings["FTP_PORT"], "0BAD", StandIn.Settings["CERT_UID"],
				"<x/>", "in", StandIn.NewLocalFolder(), false, StandIn.Settings["FTP_USER"], StandIn.Settings["FTP_PASSWORD"]));
			Assert.Contains("Certificate with serialno. '0BAD' not found", l_fault.Message);
		}
	}
}
