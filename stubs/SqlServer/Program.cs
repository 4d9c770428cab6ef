// Stand-in for SQL Server: a small TDS 7.4 server on 127.0.0.1 for the Ums database. It speaks what Mono's
// System.Data.SqlClient needs: PRELOGIN (no encryption), LOGIN7 with SQL authentication and RPC requests of
// stored procedures (Procedures.cs) over its own user table (UserTable.cs). SQL batches are refused.
// Usage: mono SqlServer.exe <port> <datafile> [<login> <password>]
// Without <login> <password> every SQL login is accepted.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
	static class Program
	{
		static int Main(string[] args)
		{
			if (args.Length != 2 && args.Length != 4)
			{
				Console.Error.WriteLine("usage: SqlServer.exe <port> <datafile> [<login> <password>]");
				return 2;
			}
			int port = int.Parse(args[0]);
			var procedures = new Procedures(new UserTable(args[1]));
			string login = args.Length == 4 ? args[2] : null, password = args.Length == 4 ? args[3] : null;

			var listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("SQL Server stand-in on 127.0.0.1:{0}, users in {1}", port, Path.GetFullPath(args[1]));
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				var session = new Session(client, procedures, login, password);
				new Thread(session.Run) { IsBackground = true }.Start();
			}
		}
	}

	/// <summary>One client connection.</summary>
	sealed class Session
	{
		const byte SqlBatch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06, Login7 = 0x10, PreLogin = 0x12;

		readonly TcpClient client;
		readonly Stream stream;
		readonly Procedures procedures;
		readonly string login, password;
		int packetSize = 4096;
		byte packetId;
		bool loggedIn;

		public Session(TcpClient client, Procedures procedures, string login, string password)
		{
			this.client = client;
			stream = client.GetStream();
			this.procedures = procedures;
			this.login = login;
			this.password = password;
		}

		public void Run()
		{
			try
			{
				byte type;
				for (byte[] message = Read(out type); message != null; message = Read(out type))
				{
					var tokens = new TokenWriter();
					if (type == PreLogin)
					{
						// The reply always declares encryption unsupported, whatever the client
						// asked for; SQL Server negotiates encryption and may require TLS.
						Send(PreLoginResponse());
						continue;
					}
					if (type == Login7)
					{
						if (!Login(message, tokens)) { Send(tokens.ToArray()); break; }
					}
					else if (type == Attention)
						tokens.Done(0xFD, Tds.DoneAttn, 0, 0);
					else if (type == Rpc && loggedIn)
						Call(message, tokens);
					else
					{
						// Every SQL batch is refused with error 40000, unlike SQL Server, which
						// runs it.
						tokens.Error(40000, 16, type == SqlBatch ? "SQL batches are not supported by the stand-in; call the stored procedures."
							: "Request type " + type + " is not supported by the stand-in.", "");
						tokens.Done(0xFD, Tds.DoneError, 0, 0);
					}
					Send(tokens.ToArray());
				}
			}
			catch (IOException)
			{
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e);
			}
			finally
			{
				client.Close();
			}
		}

		/// <summary>Reads one message (all its packets); null when the client has closed.</summary>
		byte[] Read(out byte type)
		{
			type = 0;
			var message = new MemoryStream();
			byte[] header = new byte[8];
			byte status;
			do
			{
				if (!ReadFully(header, 8)) return null;
				type = header[0];
				status = header[1];
				int length = (header[2] << 8) | header[3];
				byte[] body = new byte[length - 8];
				if (!ReadFully(body, body.Length)) return null;
				message.Write(body, 0, body.Length);
			}
			while ((status & 0x01) == 0);   // end of message
			return message.ToArray();
		}

		bool ReadFully(byte[] buffer, int count)
		{
			for (int read = 0, n; read < count; read += n)
				if ((n = stream.Read(buffer, read, count - read)) <= 0)
					return false;
			return true;
		}

		/// <summary>Sends a reply, split into packets of the negotiated size.</summary>
		void Send(byte[] payload)
		{
			int max = packetSize - 8, offset = 0;
			do
			{
				int n = Math.Min(max, payload.Length - offset);
				bool last = offset + n == payload.Length;
				byte[] packet = new byte[n + 8];
				packet[0] = Reply;
				packet[1] = (byte)(last ? 0x01 : 0x00);
				packet[2] = (byte)((n + 8) >> 8);
				packet[3] = (byte)(n + 8);
				// Every connection and packet reports the same SPID, 52, whereas SQL Server gives
				// each session its own.
				packet[5] = 0x34;          // SPID 52
				packet[6] = ++packetId;
				Buffer.BlockCopy(payload, offset, packet, 8, n);
				stream.Write(packet, 0, packet.Length);
				offset += n;
			}
			while (offset < payload.Length);
			stream.Flush();
		}

		static byte[] PreLoginResponse()
		{
			// Options VERSION, ENCRYPTION (ENCRYPT_NOT_SUP), INSTOPT, THREADID (empty), MARS (off); offsets big-endian.
			byte[][] data = { new byte[] { 14, 0, 0, 1, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
			byte[] ids = { 0, 1, 2, 3, 4 };
			var ms = new MemoryStream();
			int offset = ids.Length * 5 + 1;
			for (int i = 0; i < ids.Length; i++)
			{
				ms.WriteByte(ids[i]);
				ms.WriteByte((byte)(offset >> 8)); ms.WriteByte((byte)offset);
				ms.WriteByte(0); ms.WriteByte((byte)data[i].Length);
				offset += data[i].Length;
			}
			ms.WriteByte(0xFF);
			foreach (byte[] d in data)
				ms.Write(d, 0, d.Length);
			return ms.ToArray();
		}

		bool Login(byte[] m, TokenWriter tokens)
		{
			packetSize = Math.Max(512, Math.Min(32767, BitConverter.ToInt32(m, 8)));
			string user = LoginString(m, 40, false), pwd = LoginString(m, 44, true), database = LoginString(m, 68, false);
			// With no login given on the command line, any user and password pass, and the
			// requested database name is never checked but echoed back (or "Ums" when empty),
			// unlike SQL Server, which rejects an unknown login or database.
			if (login != null && (user != login || pwd != password))
			{
				tokens.Error(18456, 14, "Login failed for user '" + user + "'.", "");
				tokens.Done(0xFD, Tds.DoneError, 0, 0);
				return false;
			}
			loggedIn = true;
			tokens.EnvChange(1, database.Length > 0 ? database : "Ums", "master");
			tokens.EnvChangeCollation();
			tokens.EnvChange(2, "us_english", "");
			tokens.LoginAck();
			tokens.EnvChange(4, packetSize.ToString(), "4096");
			tokens.Done(0xFD, 0, 0, 0);
			return true;
		}

		/// <summary>A string of the LOGIN7 record: offset and length (in characters) at position at.</summary>
		static string LoginString(byte[] m, int at, bool obfuscated)
		{
			int offset = BitConverter.ToUInt16(m, at), length = BitConverter.ToUInt16(m, at + 2) * 2;
			byte[] b = new byte[length];
			Buffer.BlockCopy(m, offset, b, 0, length);
			if (obfuscated)   // each byte: nibbles swapped, then XOR 0xA5
				for (int i = 0; i < b.Length; i++)
				{
					int x = b[i] ^ 0xA5;
					b[i] = (byte)(((x & 0x0F) << 4) | (x >> 4));
				}
			return Encoding.Unicode.GetString(b);
		}

		/// <summary>An RPC request: ALL_HEADERS, the procedure name, option flags, then the parameters.</summary>
		void Call(byte[] m, TokenWriter tokens)
		{
			var r = new BinaryReader(new MemoryStream(m), Encoding.Unicode);
			r.BaseStream.Position = r.ReadUInt32();   // ALL_HEADERS total length includes itself
			int nameLength = r.ReadUInt16();
			// A procedure sent by number rather than by name becomes "#n", which
			// Procedures.Execute does not know, so it fails with error 2812; SQL Server runs its
			// system procedures by number.
			string name = nameLength == 0xFFFF ? "#" + r.ReadUInt16() : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
			r.ReadUInt16();                             // option flags
			var parameters = new List<Param>();
			try
			{
				while (r.BaseStream.Position < m.Length)
				{
					var p = new Param { Name = Tds.ReadBVarChar(r) };
					p.Output = (r.ReadByte() & 0x01) != 0;
					Tds.ReadTypedValue(r, p);
					parameters.Add(p);
				}
				int status = procedures.Execute(name, parameters, tokens);
				tokens.ReturnStatus(status);
				for (int i = 0; i < parameters.Count; i++)
					if (parameters[i].Output)
						tokens.ReturnValue(i, parameters[i]);
				tokens.Done(0xFE, 0, 0, 0);
			}
			catch (SqlError e)
			{
				tokens.Error(e.Number, e.Class, e.Message, name);
				tokens.Done(0xFE, Tds.DoneError, 0, 0);
			}
		}
	}
}
