/*
 * Checks TransferWebApp and VirtualDirectory against real files under a fresh temporary folder.
 * The constructor creates that folder and points IIS_METABASE at a metabase.xml inside it. Write
 * then seeds one metabase entry and a web.config for each case, and Attribute reads single values
 * back by XPath. The cases cover loading, refusing mismatched authentication, saving then
 * reloading, and a virtual directory round trip. Dispose deletes the folder and everything in it.
 */
using System;
using System.IO;
using System.Xml;
using Xunit;

namespace BelneLia.ALC.WebManagement.Tests
{
	/// <summary>
	/// TransferWebAppTests class: each job against a temporary metabase and web.config,
	/// in one class since IIS_METABASE is process-wide
	/// </summary>
	public class TransferWebAppTests : IDisposable
	{
		private const string Location = "IIS://localhost/W3SVC/1/ROOT/WSMTransfer";
		/// <summary>
		/// xUnit builds a new instance for each test case, so every case gets its own random folder
		/// and never sees another case's files.
		/// </summary>
		private string m_folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		public TransferWebAppTests()
		{
			Directory.CreateDirectory(m_folder);
			Environment.SetEnvironmentVariable("IIS_METABASE", Path.Combine(m_folder, "metabase.xml"));
		}

		public void Dispose()
		{
			Directory.Delete(m_folder, true);
		}

		private void Write(string enabled, string authFlags, string clientCredentialType)
		{
			// A null authFlags leaves the AuthFlags attribute out entirely, which the third
			// refusal row needs to reach "No Authentication method".
			string flags = authFlags == null ? "" : $" AuthFlags=\"{authFlags}\"";
			// The entry's Path is the same folder that holds web.config, and VirtualDirectory
			// reports it as PhysicalPath.
			File.WriteAllText(Path.Combine(m_folder, "metabase.xml"),
				$"<metabase><entry location=\"{Location}\" Path=\"{m_folder}\"{flags} /></metabase>");
			File.WriteAllText(Path.Combine(m_folder, "web.config"),
				"<configuration><appSettings><add key=\"uploadPath\" value=\"C:\\Upload\" /></appSettings>" +
				"<system.serviceModel><bindings><basicHttpBinding><binding><security>" +
				$"<transport clientCredentialType=\"{clientCredentialType}\" /></security></binding></basicHttpBinding></bindings></system.serviceModel>" +
				"<system.web><authorization><deny users=\"\" /></authorization></system.web>" +
				$"<customBasicAuthentication enabled=\"{enabled}\" username=\"transfer\" password=\"secret\" /></configuration>");
		}

		private string Attribute(string file, string xpath)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(Path.Combine(m_folder, file));
			// A missing node makes SelectSingleNode return null, so the test fails with an
			// exception rather than a false comparison.
			return doc.SelectSingleNode(xpath).Value;
		}

		[Theory]
		[InlineData("true", "1", "None", AuthenticationType.MD_AUTH_CUSTOM_BASIC)]
		[InlineData("false", "4", "Windows", AuthenticationType.MD_AUTH_NT)]
		public void LoadConfiguration_ReadsWebConfigAndVirtualDirectory(string enabled, string authFlags, string clientCredentialType, AuthenticationType expected)
		{
			Write(enabled, authFlags, clientCredentialType);
			using (TransferWebApp webApp = new TransferWebApp("WSMTransfer"))
			{
				webApp.LoadConfiguration();
				Assert.Equal(expected, webApp.AuthenticationType);
				// The seeded "C:\Upload" comes back with a trailing backslash.
				Assert.Equal(@"C:\Upload\", webApp.UploadPath);
				Assert.Equal("transfer", webApp.UserName);
				Assert.Equal("secret", webApp.Password);
			}
		}

		[Theory]
		[InlineData("true", "2", "None", AuthenticationType.MD_AUTH_INVALID, "only anonymous authentication")]
		[InlineData("true", "1", "Basic", AuthenticationType.MD_AUTH_CUSTOM_BASIC, "only 'None' clientCredentialType")]
		[InlineData("false", null, "None", (AuthenticationType)0, "No Authentication method")]
		[InlineData("false", "1", "Windows", AuthenticationType.MD_AUTH_ANONYMOUS, "does not match")]
		public void LoadConfiguration_RefusesMismatchedAuthentication(string enabled, string authFlags, string clientCredentialType, AuthenticationType expected, string message)
		{
			Write(enabled, authFlags, clientCredentialType);
			using (TransferWebApp webApp = new TransferWebApp("WSMTransfer"))
			{
				Assert.Contains(message, Assert.Throws<InvalidAuthenticationException>(() => webApp.LoadConfiguration()).Message);
				// AuthenticationType already holds what was read when the exception is thrown; in
				// the third row that is the unnamed value 0.
				Assert.Equal(expected, webApp.AuthenticationType);
			}
		}

		[Theory]
		[InlineData(AuthenticationType.MD_AUTH_CUSTOM_BASIC, "None", "true", "?", "alice", "pw", "1")]
		[InlineData(AuthenticationType.MD_AUTH_BASIC, "Basic", "false", "", "transfer", "secret", "2")]
		public void SaveConfiguration_WritesWebConfigAndVirtualDirectory(AuthenticationType type, string clientCredentialType, string enabled, string denyUsers, string userName, string password, string authFlags)
		{
			// The seeded values are the opposite of what each row expects, so every asserted
			// attribute must have been rewritten by SaveConfiguration.
			Write(enabled == "true" ? "false" : "true", "4", "Windows");
			using (TransferWebApp webApp = new TransferWebApp("WSMTransfer"))
			{
				webApp.UploadPath = "/srv/upload";
				webApp.AuthenticationType = type;
				webApp.UserName = "alice";
				webApp.Password = "pw";
				webApp.SaveConfiguration();
			}
			Assert.Equal(clientCredentialType, Attribute("web.config", "//transport/@clientCredentialType"));
			Assert.Equal(enabled, Attribute("web.config", "//customBasicAuthentication/@enabled"));
			// Custom basic writes "?" as the denied users, while basic writes an empty string.
			Assert.Equal(denyUsers, Attribute("web.config", "//deny/@users"));
			// For MD_AUTH_BASIC the row expects the original password to stay, so only the custom
			// basic row sees the new credentials.
			Assert.Equal(password, Attribute("web.config", "//customBasicAuthentication/@password"));
			Assert.Equal(authFlags, Attribute("metabase.xml", $"//entry[@location='{Location}']/@AuthFlags"));
			using (TransferWebApp webApp = new TransferWebApp("WSMTransfer"))
			{
				webApp.LoadConfiguration();
				Assert.Equal(type, webApp.AuthenticationType);
				// A backslash is appended even to a path that uses forward slashes.
				Assert.Equal(@"/srv/upload\", webApp.UploadPath);
				Assert.Equal(userName, webApp.UserName);
			}
		}

		[Fact]
		public void VirtualDirectory_ReadsAndSavesMetabaseEntry()
		{
			Write("true", "1", "None");
			// These arguments must resolve to the entry at Location, since that is the only entry
			// Write seeds.
			using (VirtualDirectory virtualDir = new VirtualDirectory(1, "WSMTransfer"))
			{
				Assert.Equal(m_folder, virtualDir.PhysicalPath);
				// Read on its own, AuthFlags "1" gives MD_AUTH_ANONYMOUS, while TransferWebApp
				// reports MD_AUTH_CUSTOM_BASIC once web.config enables it.
				Assert.Equal(AuthenticationType.MD_AUTH_ANONYMOUS, virtualDir.AuthenticationType);
				virtualDir.AuthenticationType = AuthenticationType.MD_AUTH_NT;
				virtualDir.Save();
			}
			// A fresh instance re-reads metabase.xml, so this proves that Save wrote the file.
			using (VirtualDirectory virtualDir = new VirtualDirectory(1, "WSMTransfer"))
			{
				Assert.Equal(AuthenticationType.MD_AUTH_NT, virtualDir.AuthenticationType);
			}
		}
	}
}
