using System;
using BelneLia.ALC.WebManagement;

namespace WebAppConfig
{
	/// <summary>
	/// Program class: prints a transfer web app's settings, and saves new ones when they are given
	/// usage: dotnet run -- webAppName [uploadPath authenticationType userName password]
	/// </summary>
	public class Program
	{
		public static int Main(string[] args)
		{
			// args[0] is required; with no arguments this throws before anything prints.
			using (TransferWebApp webApp = new TransferWebApp(args[0]))
			{
				try
				{
					webApp.LoadConfiguration();
					Print(webApp);
					// Only exactly five arguments save; any other count just prints.
					if (args.Length == 5)
					{
						webApp.UploadPath = args[1];
						webApp.AuthenticationType = Enum.Parse<AuthenticationType>(args[2]);
						webApp.UserName = args[3];
						webApp.Password = args[4];
						webApp.SaveConfiguration();
						// Reload so the second print shows what was stored, not what was set.
						webApp.LoadConfiguration();
						Print(webApp);
					}
				}
				catch (InvalidAuthenticationException e)
				{
					Console.WriteLine(e.Message);
					return 1;
				}
			}
			return 0;
		}

		private static void Print(TransferWebApp webApp)
		{
			Console.WriteLine("UploadPath: " + webApp.UploadPath);
			Console.WriteLine("AuthenticationType: " + webApp.AuthenticationType);
			Console.WriteLine("UserName: " + webApp.UserName);
		}
	}
}
