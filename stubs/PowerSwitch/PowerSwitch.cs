// Stand-in for the telnet-controlled network power switch, a device that can't be had here:
// numbered plugs, the commands /S, /On n,y, /Off n,y and /X,y, and the terminal type negotiation.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

public class PowerSwitch
{
	private const byte IAC = 255, SB = 250, SE = 240, WILL = 251, DO = 253, TTYPE = 24;
	private readonly string[] names;
	private readonly bool[] on;

	public PowerSwitch(string[] names)
	{
		this.names = names;
		this.on = new bool[names.Length];
	}

	public string TerminalType { get; private set; }

	public static void Main(string[] args)
	{
		var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
		listener.Start();
		new PowerSwitch(args.Length > 1 ? args.Skip(1).ToArray() : new[] { "Router", "Web Server", "Modem" }).Serve(listener);
	}

	// Serves one connection after another; the plugs keep their state across them.
	public void Serve(TcpListener listener)
	{
		while (true)
		{
			using (TcpClient client = listener.AcceptTcpClient())
			{
				NetworkStream stream = client.GetStream();
				Write(stream, IAC, DO, TTYPE);
				var line = new StringBuilder();
				int b;
				while ((b = stream.ReadByte()) >= 0)
				{
					if (b == IAC)
					{
						int command = stream.ReadByte(), option = stream.ReadByte();
						if (command == WILL && option == TTYPE)
							Write(stream, IAC, SB, TTYPE, 1, IAC, SE);
						if (command == SB)
						{
							stream.ReadByte(); // IS
							var type = new StringBuilder();
							while ((b = stream.ReadByte()) >= 0 && b != IAC)
								type.Append((char)b);
							stream.ReadByte(); // SE
							this.TerminalType = type.ToString();
							Console.WriteLine("terminal type: " + this.TerminalType);
						}
					}
					else if (b == '\n')
					{
						string command = line.ToString().Trim();
						line.Clear();
						Console.WriteLine("command: " + command);
						if (command == "/X,y")
							break;
						Run(command, stream);
					}
					else
						line.Append((char)b);
				}
			}
		}
	}

	private void Run(string command, NetworkStream stream)
	{
		if (command == "/S")
		{
			var text = new StringBuilder(" Plug | Name             | Password | Status |\r\n");
			for (int i = 0; i < this.names.Length; i++)
				text.AppendFormat("   {0}  | {1,-16} | (none)   |  {2,-6}|\r\n", i + 1, this.names[i], this.on[i] ? "ON" : "OFF");
			Write(stream, Encoding.ASCII.GetBytes(text.Append("IPS> \r\n").ToString()));
		}
		string[] parts = command.Split(' ', ',');
		if (parts.Length == 3 && (parts[0] == "/On" || parts[0] == "/Off"))
			for (int i = 0; i < this.on.Length; i++)
				if (parts[1] == "*" || parts[1] == (i + 1).ToString())
					this.on[i] = parts[0] == "/On";
	}

	private static void Write(NetworkStream stream, params byte[] bytes)
	{
		stream.Write(bytes, 0, bytes.Length);
	}
}
