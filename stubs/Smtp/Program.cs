// Stand-in for a mail server (SMTP, RFC 5321) on 127.0.0.1: it accepts every message and stores it,
// as received, in a file <folder>/<time>-<n>.eml, with X-Envelope-From / X-Envelope-To lines in front.
// Nothing is relayed. Usage: mono Smtp.exe <folder> [<port>]   (port 25 by default)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SmtpStandIn
{
	static class Program
	{
		static string folder;
		static int count;

		static int Main(string[] args)
		{
			if (args.Length < 1 || args.Length > 2)
			{
				Console.Error.WriteLine("usage: Smtp.exe <folder> [<port>]");
				return 2;
			}
			folder = Path.GetFullPath(args[0]);
			Directory.CreateDirectory(folder);
			int port = args.Length > 1 ? int.Parse(args[1]) : 25;
			var listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("SMTP stand-in on 127.0.0.1:{0}, mail stored in {1}", port, folder);
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				new Thread(() => Serve(client)) { IsBackground = true }.Start();
			}
		}

		static void Serve(TcpClient client)
		{
			try
			{
				using (client)
				using (var stream = client.GetStream())
				{
					var latin1 = Encoding.GetEncoding(28591);   // bytes pass through unchanged
					var reader = new StreamReader(stream, latin1);
					var writer = new StreamWriter(stream, latin1) { NewLine = "\r\n", AutoFlush = true };
					string from = null;
					var to = new List<string>();
					writer.WriteLine("220 127.0.0.1 ESMTP stand-in");
					for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
					{
						// Commands are matched on their first four letters only, and their
						// arguments are not checked. The only order enforced is MAIL before RCPT
						// and RCPT before DATA, so MAIL is accepted without any HELO or EHLO
						// first.
						string verb = (line.Length < 4 ? line : line.Substring(0, 4)).ToUpperInvariant();
						switch (verb)
						{
							case "EHLO":
								writer.WriteLine("250-127.0.0.1");
								// Only 8BITMIME is offered, with no SIZE, STARTTLS or AUTH, so a
								// client that requires one of those will not send its mail here.
								writer.WriteLine("250 8BITMIME");
								break;
							case "HELO":
								writer.WriteLine("250 127.0.0.1");
								break;
							case "MAIL":
								from = Address(line);
								to.Clear();
								writer.WriteLine("250 OK");
								break;
							case "RCPT":
								if (from == null) { writer.WriteLine("503 MAIL first"); break; }
								to.Add(Address(line));
								writer.WriteLine("250 OK");
								break;
							case "DATA":
								if (to.Count == 0) { writer.WriteLine("503 RCPT first"); break; }
								writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
								var message = new StringBuilder();
								message.Append("X-Envelope-From: ").Append(from).Append("\r\n");
								message.Append("X-Envelope-To: ").Append(string.Join(", ", to)).Append("\r\n");
								for (string data = reader.ReadLine(); data != "."; data = reader.ReadLine())
								{
									if (data == null) return;
									message.Append(data.StartsWith(".") ? data.Substring(1) : data).Append("\r\n");
								}
								Store(message.ToString(), latin1);
								from = null;
								to.Clear();
								writer.WriteLine("250 OK: stored");
								break;
							case "RSET":
								from = null;
								to.Clear();
								writer.WriteLine("250 OK");
								break;
							case "NOOP":
								writer.WriteLine("250 OK");
								break;
							case "QUIT":
								writer.WriteLine("221 Bye");
								return;
							default:
								writer.WriteLine("502 Command not implemented");
								break;
						}
					}
				}
			}
			catch (IOException)
			{
			}
		}

		static string Address(string line)
		{
			int start = line.IndexOf('<'), end = line.LastIndexOf('>');
			return start >= 0 && end > start ? line.Substring(start + 1, end - start - 1) : line.Substring(line.IndexOf(':') + 1).Trim();
		}

		static void Store(string message, Encoding encoding)
		{
			int n = Interlocked.Increment(ref count);
			string name = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + n + ".eml";
			string temp = Path.Combine(folder, name + ".tmp");
			File.WriteAllText(temp, message, encoding);
			File.Move(temp, Path.Combine(folder, name));   // readers never see a half-written file
		}
	}
}
