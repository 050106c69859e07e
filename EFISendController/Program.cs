/*
 * Hosts EFISendControllerService over a plain BasicHttpBinding endpoint, at the first argument's
 * address or the default, until Enter is pressed; the tests also call Open to start their own
 * host.
 */
using System;
using System.ServiceModel;

namespace EFISendController
{
	/// <summary>
	/// The console host of the EFISendController service: EFISendController.exe [address]
	/// </summary>
	public class Program
	{
		private const String g_defaultAddress = "http://localhost:8733/EFISendController/";

		public static void Main(String[] p_args)
		{
			String l_address = p_args.Length > 0 ? p_args[0] : g_defaultAddress;
			// Disposing the host at the end of the using block closes it, so the service stops
			// serving once ReadLine returns.
			using (ServiceHost l_host = Open(l_address))
			{
				Console.WriteLine("EFISendController serves at " + l_address);
				Console.WriteLine("Press Enter to stop.");
				Console.ReadLine();
			}
		}

		public static ServiceHost Open(String p_address)
		{
			ServiceHost l_host = new ServiceHost(typeof(EFISendControllerService), new Uri(p_address));
			l_host.AddServiceEndpoint(typeof(IEFISendController), new BasicHttpBinding(), "");
			l_host.Open();
			return l_host;
		}
	}
}
