// Stand-in for the Azure File service (its REST API), which Azurite lacks: shares, directories and files kept in memory and
// served over HTTP on 127.0.0.1 with path-style URLs (/<account>/<share>/<directories>/<file>). It answers only the calls
// that the storage client makes for the log exporter's Azure file plug-in and AzureFileAccess: create and get a share and
// its stats; create, get and list directories; create a file, put a range, set its properties or metadata, get its
// properties and get the file (or a range of it). Requests are not authenticated.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading.Tasks;

namespace FileShareEndpoint
{
	/// <summary>
	/// An in-memory file service on 127.0.0.1. <see cref="Endpoint"/> is the account's file endpoint for a connection
	/// string (FileEndpoint=...).
	/// </summary>
	public sealed class FileShareService : IDisposable
	{
		private readonly HttpListener listener = new HttpListener();
		private readonly Dictionary<string, Item> shares = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
		private readonly object sync = new object();
		private long version;

		/// <summary>
		/// Listens on http://127.0.0.1:<paramref name="port"/>/ and serves the account named <paramref name="account"/>.
		/// </summary>
		public FileShareService(string account, int port)
		{
			Endpoint = new Uri($"http://127.0.0.1:{port}/{account}");
			listener.Prefixes.Add($"http://127.0.0.1:{port}/");
			listener.Start();
			Task.Run(Serve);
		}

		public Uri Endpoint { get; }

		public void Dispose()
		{
			listener.Close();
		}

		/// <summary>
		/// A share or a directory (Children set) or a file (Content set).
		/// </summary>
		private class Item
		{
			public Dictionary<string, Item> Children;
			public byte[] Content;
			public Dictionary<string, string> Metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			public string ContentType;
			public string ContentEncoding;
			public DateTime Created;
			public DateTime Modified;
			public long Version;
			public long Id;
			public long ParentId;

			public bool IsDirectory => Children != null;
		}

		private void Serve()
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				Task.Run(() =>
				{
					try
					{
						lock (sync)
							Handle(context.Request, context.Response);
					}
					catch (Exception ex)
					{
						Error(context.Response, 500, "InternalError", ex.Message);
					}
					finally
					{
						context.Response.Close();
					}
				});
			}
		}

		private void Handle(HttpListenerRequest request, HttpListenerResponse response)
		{
			// Segments: account, share, then the path of the directory or file.
			var segments = request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToList();
			string shareName = segments.Count > 1 ? segments[1] : null;
			var path = segments.Skip(2).ToList();
			string restype = request.QueryString["restype"];
			string comp = request.QueryString["comp"];
			string method = request.HttpMethod;

			shares.TryGetValue(shareName ?? "", out Item share);
			// Every method here other than PUT without comp, DELETE included, ends in the share's
			// properties with status 200, whereas Azure Files deletes the share on DELETE.
			if (restype == "share")
			{
				if (method == "PUT" && comp == null)
				{
					if (share != null)
						Error(response, 409, "ShareAlreadyExists", "The specified share already exists.");
					else
						Created(response, shares[shareName] = NewItem(true, null));
				}
				else if (share == null)
					Error(response, 404, "ShareNotFound", "The specified share does not exist.");
				else if (method == "GET" && comp == "stats")
					Xml(response, $"<ShareStats><ShareUsageBytes>{Files(share).Sum(f => (long)f.Content.Length)}</ShareUsageBytes></ShareStats>");
				else if (comp == null)
					Properties(response, share);
				else
					Error(response, 400, "UnsupportedQueryParameter", "Not supported: comp=" + comp);
				return;
			}
			if (share == null)
			{
				Error(response, 404, "ShareNotFound", "The specified share does not exist.");
				return;
			}

			Item parent = Find(share, path.Take(Math.Max(0, path.Count - 1)));
			string name = path.LastOrDefault();
			Item item = path.Count == 0 ? share : parent != null && parent.IsDirectory && parent.Children.TryGetValue(name, out Item found) ? found : null;

			// As with shares, DELETE on a directory only returns its properties here, whereas
			// Azure Files deletes the directory.
			if (restype == "directory")
			{
				if (method == "PUT" && comp == null)
				{
					if (parent == null || !parent.IsDirectory)
						Error(response, 404, "ParentNotFound", "The specified parent path does not exist.");
					else if (item != null)
						Error(response, 409, "ResourceAlreadyExists", "The specified resource already exists.");
					else
						Created(response, parent.Children[name] = NewItem(true, parent));
				}
				else if (item == null || !item.IsDirectory)
					Error(response, 404, "ResourceNotFound", "The specified resource does not exist.");
				else if (method == "GET" && comp == "list")
					List(response, Endpoint, shareName, string.Join("/", path), item);
				else if (comp == null)
					Properties(response, item);
				else
					Error(response, 400, "UnsupportedQueryParameter", "Not supported: comp=" + comp);
				return;
			}

			if (method == "PUT" && comp == null)
			{
				if (parent == null || !parent.IsDirectory || name == null)
					Error(response, 404, "ParentNotFound", "The specified parent path does not exist.");
				else if (item != null && item.IsDirectory)
					Error(response, 409, "ResourceTypeMismatch", "The specified resource is a directory.");
				else
				{
					var file = NewItem(false, parent);
					file.Content = new byte[long.Parse(request.Headers["x-ms-content-length"] ?? "0", CultureInfo.InvariantCulture)];
					SetProperties(file, request);
					SetMetadata(file, request);
					Created(response, parent.Children[name] = file);
				}
				return;
			}
			if (item == null || item.IsDirectory)
			{
				Error(response, 404, "ResourceNotFound", "The specified resource does not exist.");
				return;
			}
			switch (method + " " + comp)
			{
				case "PUT range":
					var range = Range(request.Headers["x-ms-range"] ?? request.Headers["Range"], item.Content.Length);
					var data = new byte[range.Item2 - range.Item1 + 1];
					if (string.Equals(request.Headers["x-ms-write"], "update", StringComparison.OrdinalIgnoreCase))
					{
						using (var body = new MemoryStream())
						{
							request.InputStream.CopyTo(body);
							if (body.Length != data.Length)
							{
								Error(response, 400, "InvalidHeaderValue", "The range does not match the body's length.");
								return;
							}
							data = body.ToArray();
						}
					}
					Array.Copy(data, 0, item.Content, range.Item1, data.Length);
					Touch(item);
					Created(response, item);
					break;
				case "PUT properties":
					string length = request.Headers["x-ms-content-length"];
					if (length != null)
					{
						var content = item.Content;
						Array.Resize(ref content, int.Parse(length, CultureInfo.InvariantCulture));
						item.Content = content;
					}
					SetProperties(item, request);
					Touch(item);
					Properties(response, item, false);
					break;
				case "PUT metadata":
					item.Metadata.Clear();
					SetMetadata(item, request);
					Touch(item);
					Properties(response, item, false);
					break;
				case "HEAD ":
					Properties(response, item);
					break;
				case "GET ":
					string rangeHeader = request.Headers["x-ms-range"] ?? request.Headers["Range"];
					var part = Range(rangeHeader, item.Content.Length);
					Properties(response, item);
					if (rangeHeader != null)
					{
						response.StatusCode = 206;
						response.Headers["Content-Range"] = $"bytes {part.Item1}-{part.Item2}/{item.Content.Length}";
					}
					response.ContentLength64 = Math.Max(0, part.Item2 - part.Item1 + 1);
					response.OutputStream.Write(item.Content, (int)part.Item1, (int)response.ContentLength64);
					break;
				// DELETE on a file lands here and gives 400, whereas Azure Files deletes the file.
				default:
					Error(response, 400, "UnsupportedQueryParameter", "Not supported: " + method + " comp=" + comp);
					break;
			}
		}

		private Item NewItem(bool directory, Item parent)
		{
			var item = new Item { Children = directory ? new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase) : null, ParentId = parent?.Id ?? 0 };
			Touch(item);
			item.Id = item.Version;
			item.Created = item.Modified;
			return item;
		}

		private void Touch(Item item)
		{
			item.Modified = DateTime.UtcNow;
			item.Version = ++version;
		}

		private static Item Find(Item directory, IEnumerable<string> path)
		{
			foreach (string name in path)
			{
				if (directory == null || !directory.IsDirectory || !directory.Children.TryGetValue(name, out directory))
					return null;
			}
			return directory;
		}

		private static IEnumerable<Item> Files(Item directory)
		{
			return directory.Children.Values.SelectMany(c => c.IsDirectory ? Files(c) : new[] { c });
		}

		/// <summary>
		/// "bytes=first-last" (inclusive); the whole content when absent.
		/// </summary>
		private static Tuple<long, long> Range(string header, long length)
		{
			if (string.IsNullOrEmpty(header))
				return Tuple.Create(0L, length - 1);
			var bounds = header.Substring(header.IndexOf('=') + 1).Split('-');
			long first = long.Parse(bounds[0], CultureInfo.InvariantCulture);
			long last = bounds.Length > 1 && bounds[1] != "" ? long.Parse(bounds[1], CultureInfo.InvariantCulture) : length - 1;
			return Tuple.Create(first, Math.Min(last, length - 1));
		}

		private static void SetProperties(Item item, HttpListenerRequest request)
		{
			item.ContentType = request.Headers["x-ms-content-type"] ?? item.ContentType;
			item.ContentEncoding = request.Headers["x-ms-content-encoding"] ?? item.ContentEncoding;
		}

		private static void SetMetadata(Item item, HttpListenerRequest request)
		{
			foreach (string key in request.Headers.AllKeys.Where(k => k.StartsWith("x-ms-meta-", StringComparison.OrdinalIgnoreCase)))
				item.Metadata[key.Substring(10)] = request.Headers[key];
		}

		/// <summary>
		/// The headers of every answer about an item, with its SMB properties (times, attributes, IDs).
		/// </summary>
		private static void Common(HttpListenerResponse response, Item item)
		{
			response.Headers["ETag"] = $"\"0x{item.Version:X}\"";
			response.Headers["Last-Modified"] = item.Modified.ToString("R", CultureInfo.InvariantCulture);
			response.Headers["x-ms-request-id"] = Guid.NewGuid().ToString();
			// These are fixed for every item, whereas Azure Files reports each item's own
			// permission key and attributes.
			response.Headers["x-ms-file-permission-key"] = "inherited";
			response.Headers["x-ms-file-attributes"] = item.IsDirectory ? "Directory" : "Archive";
			response.Headers["x-ms-file-creation-time"] = item.Created.ToString("o", CultureInfo.InvariantCulture);
			response.Headers["x-ms-file-last-write-time"] = item.Modified.ToString("o", CultureInfo.InvariantCulture);
			response.Headers["x-ms-file-change-time"] = item.Modified.ToString("o", CultureInfo.InvariantCulture);
			response.Headers["x-ms-file-id"] = item.Id.ToString(CultureInfo.InvariantCulture);
			response.Headers["x-ms-file-parent-id"] = item.ParentId.ToString(CultureInfo.InvariantCulture);
		}

		private static void Created(HttpListenerResponse response, Item item)
		{
			response.StatusCode = 201;
			Common(response, item);
		}

		/// <summary>
		/// The properties and metadata of a share, directory or file as headers.
		/// </summary>
		private static void Properties(HttpListenerResponse response, Item item, bool withContent = true)
		{
			response.StatusCode = 200;
			Common(response, item);
			foreach (var pair in item.Metadata)
				response.Headers["x-ms-meta-" + pair.Key] = pair.Value;
			if (item.IsDirectory || !withContent)
				return;
			response.Headers["x-ms-type"] = "File";
			if (item.ContentType != null)
				response.ContentType = item.ContentType;
			if (item.ContentEncoding != null)
				response.Headers["Content-Encoding"] = item.ContentEncoding;
			response.ContentLength64 = item.Content.Length;
		}

		private static void List(HttpListenerResponse response, Uri endpoint, string shareName, string path, Item directory)
		{
			var xml = new StringBuilder($"<EnumerationResults ServiceEndpoint=\"{SecurityElement.Escape(endpoint + "/")}\" ShareName=\"{SecurityElement.Escape(shareName)}\" DirectoryPath=\"{SecurityElement.Escape(path)}\"><Entries>");
			// Prefix, marker and maxresults are ignored, so every entry comes back at once with an
			// empty NextMarker, whereas Azure Files returns at most 5000 entries per page.
			foreach (var child in directory.Children.OrderBy(c => c.Key, StringComparer.Ordinal))
			{
				string name = SecurityElement.Escape(child.Key);
				if (child.Value.IsDirectory)
					xml.Append($"<Directory><Name>{name}</Name><Properties /></Directory>");
				else
					xml.Append($"<File><Name>{name}</Name><Properties><Content-Length>{child.Value.Content.Length}</Content-Length></Properties></File>");
			}
			Xml(response, xml.Append("</Entries><NextMarker /></EnumerationResults>").ToString());
		}

		private static void Xml(HttpListenerResponse response, string xml)
		{
			var bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + xml);
			response.ContentType = "application/xml";
			response.ContentLength64 = bytes.Length;
			response.OutputStream.Write(bytes, 0, bytes.Length);
		}

		private static void Error(HttpListenerResponse response, int status, string code, string message)
		{
			response.StatusCode = status;
			response.Headers["x-ms-error-code"] = code;
			Xml(response, $"<Error><Code>{code}</Code><Message>{SecurityElement.Escape(message)}</Message></Error>");
		}
	}
}
