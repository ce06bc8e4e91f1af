using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using CyviRel.ComplianceKit.LogExporter;
using CyviRel.ComplianceKit.Resources;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyviRel.ComplianceKit.Tests
{
	/// <summary>
	/// The webhook provider posts each event to an HTTPS listener on 127.0.0.1 (a self-signed
	/// certificate made here, trusted by this test only).
	/// </summary>
	public class LogExporterWebhookTests : IDisposable
	{
		private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		private readonly X509Certificate2 certificate = CreateCertificate();
		private readonly ConcurrentQueue<string> payloads = new ConcurrentQueue<string>();

		public LogExporterWebhookTests()
		{
			// This callback applies to the whole process; it accepts only this test's certificate
			// by thumbprint and is cleared in Dispose.
			ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) => cert != null && cert.GetCertHashString() == certificate.Thumbprint;
			listener.Start();
			// Serve ends when Dispose stops the listener, because the pending accept then throws.
			Task.Run(Serve);
		}

		public void Dispose()
		{
			listener.Stop();
			ServicePointManager.ServerCertificateValidationCallback = null;
		}

		[Fact]
		public void EachEventIsPostedToTheWebhook()
		{
			string endpoint = $"https://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/events";
			var test = LogExporterTests.Start(new { Enabled = true, ProviderType = "Webhook", WebhookExport = new { Endpoint = endpoint } });
			LogExporterTests.CreateRecords(test.Vault, "First");
			var events = XElement.Parse(test.Vault.EventLogOperations.ExportAll()).Elements("event").ToList();

			test.RunTasks(LogExporterModule.QueueId);

			var received = payloads.Select(JObject.Parse).ToList();
			// One post per event, in the order of the event IDs.
			Assert.Equal(events.Select(e => (long)e.Element("id")), received.Select(p => (long)p["EventId"]));
			var created = received.Single(p => XElement.Parse((string)p["Xml"]).Element("type").Value == "NewObject");
			// User 1 is the administrator who created the record.
			Assert.Equal(1, (int)created["UserId"]);
			Assert.Equal(events.Last().Element("id").Value, LogExporterTests.Status(test)["Position"].ToString());
		}

		[Fact]
		public void AnEmptyEndpointFailsTheValidation()
		{
			// The provider has no Endpoint at all, so validation reports the HTTPS error formatted
			// with an empty string.
			var test = LogExporterTests.Start(new { Enabled = true, ProviderType = "Webhook", WebhookExport = new { } });

			var findings = JArray.Parse(test.Execute("ValidateVault", LogExporterModule.ConfigKey));
			Assert.Contains(findings, f => (string)f["Type"] == "Error" && (string)f["Message"] == string.Format(TextResources.Validation_EndpointMustUseHTTPS, ""));
		}

		/// <summary>
		/// Answers each HTTPS request with 200 and keeps the form field "payload" of its body.
		/// </summary>
		private async Task Serve()
		{
			while (true)
			{
				TcpClient client;
				try
				{
					// The loop exits only through this catch, once the listener has been stopped.
					client = await listener.AcceptTcpClientAsync();
				}
				catch (Exception)
				{
					return;
				}
				using (client)
				using (var ssl = new SslStream(client.GetStream()))
				{
					// One request per connection; the response closes the connection.
					ssl.AuthenticateAsServer(certificate);
					var head = new StringBuilder();
					// The head is read one byte at a time so that no body bytes are consumed with
					// it.
					while (!head.ToString().EndsWith("\r\n\r\n"))
						head.Append((char)ssl.ReadByte());
					var headers = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
					// "Content-Length:" is 15 characters long; a request without this header
					// throws here.
					int length = int.Parse(headers.First(h => h.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)).Substring(15).Trim());
					// HttpWebRequest can send the body only after this interim answer, so the
					// handshake must not be skipped.
					if (headers.Any(h => h.StartsWith("Expect: 100-continue", StringComparison.OrdinalIgnoreCase)))
						Write(ssl, "HTTP/1.1 100 Continue\r\n\r\n");
					var body = new byte[length];
					// Read may return fewer bytes than asked, so the loop continues until the
					// whole body is in.
					for (int read = 0; read < length;)
						read += ssl.Read(body, read, length - read);
					foreach (var field in Encoding.UTF8.GetString(body).Split('&').Select(f => f.Split('=')))
					{
						if (field[0] == "payload")
							payloads.Enqueue(Uri.UnescapeDataString(field[1].Replace('+', ' ')));
					}
					Write(ssl, "HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
				}
			}
		}

		private static void Write(Stream stream, string text)
		{
			// The status line and the headers are ASCII; Flush sends them before the next read.
			var bytes = Encoding.ASCII.GetBytes(text);
			stream.Write(bytes, 0, bytes.Length);
			stream.Flush();
		}

		/// <summary>
		/// A self-signed test certificate for CN=127.0.0.1 with its RSA key (PKCS#12, no password), made for this test only.
		/// </summary>
		private const string TestCertificate =
			"MIIJSQIBAzCCCQ8GCSqGSIb3DQEHAaCCCQAEggj8MIII+DCCA68GCSqGSIb3DQEHBqCCA6AwggOcAgEAMIIDlQYJKoZIhvcNAQcBMBwGCiqGSIb3" +
			"DQEMAQMwDgQIrU/p846Ha1cCAggAgIIDaFX8pjT57x+X3Aukd8bYn6iQ5qRnHj4k9/koAAWe4UPOSC6Hv+S28JJCccBwXfI8NL1BSYK/euNAH0Gm" +
			"1rise+ZCDKHNGglV538Nw4wx2HPE3iUCEReZLLJcNVN/biGrvnqazN4f31Hc0MsLIYf15XsURERZHT3kXs5x0ArdIWFGUT4QMvYkCh1KJ4XXfBy7" +
			"/vgIRsUoYrwCaPYm+g7zJ1nvq5Zs+cDK+BAm9j03n97JPSd4vULtaiOzc9uUXnR/ss1cdi0EhdeIe7W4t2AqXANrAaCWpuAYs4NzO9n1IoqcctdV" +
			"ogfx6HT64WCDyfIzwXhCs3KtUecDA0ISTvb2uWKDUoiUmA7tp+TepVoUjo51XSutKBVSmPGcGRmr7pFmZeHFMRK7uYCfg1BcdxDK1tlF17dZE/Uc" +
			"sUnEP+UzSTeitzyZKhMsWhHm6V8tVWJfeooxRaKD5YPolE2uU8Nw3aYQDapt5IBYH9loJ5Nq4RXWAFGvHJCsjWo97sSAIAhLSLYNIw5xWxGclYf/" +
			"YVNcKn3cQ3BjXdYtl3amrjmhH7p56+T7h14TeGv3sKnfGfxW+pTMtcvmXn/kAhkOQsBdHLPp66UswXEINORwxJvFokgBo5OSqEcDvSzhnvej9n50" +
			"CsyWblTOPBTW9zW3OkpYLsMUOVl9nrBYdcKYF4cOXRVMKeFGNPE9ldguN29X80Ydd+KII0lndIGTydFvvMzGDbO6VNZkot3whK80GaAtxykS2vir" +
			"fZ2YYTGa+96JGoQh2uAJEMEfd3j81RYOrxTIYYKkJY4YfIl95kxlv3AU1OkwlRrZ5/vscXQ9vSj/07c2rQcjOCQmTRaYpoQdGevAJAw9ZJT28ctE" +
			"DKEJOrbvQbaDR4nB/Hr0tWdVEwzjCtQI+/pGeXUaJ/v+kCHjOoKzMPucztim3Bt9dtlFBarPr37CN0LG17tuEIdaYqHdRgwH2iNQNt6hUqKYcPaM" +
			"lWnhtf82I2hIOoBW1i/8EbtirzBXHVnSH5fgqv2D4cg/6EqatuQZoaAdsiTE/n6/2ynutCjxraDy717skj+flQ/Mpx8ULUPfiEB4na3Sg6JvnMRt" +
			"lpLkohsCu/xNPo79ikmscgA2Dbbm6YMNIFffmwmFj4+QTDYN6TXugzcOzhaAugpT341anoYylCUEMIIFQQYJKoZIhvcNAQcBoIIFMgSCBS4wggUq" +
			"MIIFJgYLKoZIhvcNAQwKAQKgggTuMIIE6jAcBgoqhkiG9w0BDAEDMA4ECLVMj01v7ppHAgIIAASCBMhT/mRoOcAPATQP4py02Z9BlZuV9HVq9NG8" +
			"07qQTG2Yy5O+on2W78se0S6dfT6LnsQl+fLoomZIvHDKp+LjL0j1TwA1N4J1NwnBe2OmXGqKdanSPTtC86PECRPTHaTSKjYKTp9egWwQw3Vgfp4I" +
			"yBnnOlOSDemVcFEBRIDlhBFq8RvRsbB5BnQr6dqr1NIf13LbGEMDJSfNx0GYvT7IlgCvpBGzJSaI6sT0xZGSIfaMAsl9QA5Rs4Wt79S7/XUsqWN/" +
			"HiS/T9coyVlaUwshJNzmDQqmkvNKKRsj6qoAdo7ErLm7q2z7YVrfgU2otXMDqROwRLupWqj6DEGYSHBFDPFaGdv9+qtLvJOKjFUOg2qsCVxxSk5m" +
			"7iKy/zvI2WOT+iNedDDlA/uRysAYz3dDJxV/IaNSkfLm8ujOCXaQO4Jn3vZhhJJKSCpiy5N3j4SPIJDog9p7i1MedBf8yVHzGo4vypM/Va3sVS3q" +
			"WplCN/Auz/WJCnb9hs4w03aYvKBAheyGSI+mvjT22+U6oXAx+4Xwtd9DpfTD9BpK4eAlMi89KmyFfHNr38tbEXuNiG3BlfHg16bZ0k+7xeY6g86d" +
			"pm8mEYZ6gJ+oKxwTc/LU5KASDnH3AqXh/D5NJ4K+Vfe3NuYLMXmBSG4bDZoroly/pJGW23GKgh1l38P3CVZEI9IVoFLJuYsiwLpoSRE06aK4DxRj" +
			"G83IB1lwhxv3++0siWqvSRGxKQZT2oJZwXxH/Yvkxq1QmfyHqaBklDRpHJ+gxeFblXG31fyMzHN2udwr63LQGQIcO6JpQDuC4pzKR0jKxkonTd6t" +
			"73uOy0tc5Q4S/ZE5fX1T+sffEVnkp7Sxdip+lvQ6q+QKUnDRCtTuKYzXcWWBlOZJ5mW5+wIRac+9dvRRWITwA2ZXOEl8jOfLzqjhzC0lTpSZVTqo" +
			"f5oLGXXTGmtJGT9D+O8C5VuhjAcu/KW7bV74jM8SL542ALgCM/I+oAS1a2dBDpMbG5KVUXkRTrEcV6kGCHH4eQYINfCWY9Odl/KaYVds06V/JmyT" +
			"jnwU7B1kj/p2du7SX1ugDj6VjP2/6tV+1CDJ0b6tbDbsq+z4PzHuYdV8MkBkbcaDCVNGytSihTdaw6udlQ6gyNJsn/DAxv8LVr3VsL//NrzG/GM0" +
			"iDAg40VRWtwI2XaegUOx1ogBbkZNlcMz59qaGhuV3y4mXz7cVjSG1KvjoZvxp4GqVN89YaPYrNPX9n1/SZNmwMWqfb2OST1bqoSLcmhE4dMLXzMw" +
			"c3eCRNw6kIbS/xexUeEeCfhaYrKCXFf4mQ0NxC/P84+3fQMTa8RIVLcr4v0pzQPjEgQ8gKjB36ZWhIcAtOmnl7anplhUCl0Im6WPiPO914Kt8f+2" +
			"an5USsJ/Ifpkp1dGQu2cCPbt/LLegrwIrWMmBD8toxyTxTdAPk/BPrrnFajn6s6uNUU5vYtE883BY+YZ08ZKDeZzaQLP5T+XurqRvUVYp5UwKWhX" +
			"zgRqzogojrvEg4B0qlA73e++1OIL03F69ZRqqQWFUVfwWxRN1NtZnPG6HYBdgd6nGPAV+RPPIEZdaJgxS4ZCtcmc0rGVHXRjJqp9pZ5dA5slrJcX" +
			"UHlPzrXiIThR36G6SWXYhX1wbWG0vMUxJTAjBgkqhkiG9w0BCRUxFgQUGJC58jWnk/U4EQWuK3tLkmrvGTgwMTAhMAkGBSsOAwIaBQAEFJGsk30v" +
			"x81nEvcL1XMMi6ZqEKA7BAiiJDniBtyTeAICCAA=";
		private static X509Certificate2 CreateCertificate()
		{
			// Loaded from the embedded PKCS#12 with no password; the server side of SslStream
			// needs its private key.
			return new X509Certificate2(Convert.FromBase64String(TestCertificate), (string)null, X509KeyStorageFlags.Exportable);
		}
	}
}
