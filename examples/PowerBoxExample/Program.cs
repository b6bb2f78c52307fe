// PowerBoxExample HOST PORT [ACTION...]: actions are status, on:N, off:N, on:*, off:* and stop.
using System;
using System.Linq;
using Lornevia.CommonAndInterfaces.Network;

public static class Program
{
	public static void Main(string[] args)
	{
		var powerBox = new PowerBox(args[0], int.Parse(args[1]));
		Console.WriteLine("Start: " + powerBox.Start());
		foreach (string action in args.Skip(2))
		{
			string[] parts = action.Split(':');
			if (action == "stop")
				powerBox.Stop();
			else if (action == "status")
			{
				var plugs = powerBox.ReadPlugStatus(2000);
				// A null result means no status arrived within the timeout.
				if (plugs == null)
					Console.WriteLine("timeout");
				else
					foreach (var plug in plugs.Values)
						Console.WriteLine(plug.Number + " " + plug.Name + " " + (plug.On ? "on" : "off"));
			}
			else if (parts[1] == "*")
				powerBox.TurnOn(parts[0] == "on");
			else
				powerBox.TurnOn(int.Parse(parts[1]), parts[0] == "on");
		}
	}
}
