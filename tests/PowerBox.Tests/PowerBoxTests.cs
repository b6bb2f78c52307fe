/*
 * xUnit builds a new instance for each test, so every test gets its own simulated switch, served
 * on a background thread from a free loopback port. Start connects a PowerBox to it and asserts
 * the connection succeeded. Plugs turns the status into one string of number, name and + or -, so
 * a single comparison checks every plug.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lornevia.CommonAndInterfaces.Network;
using Xunit;

public class PowerBoxTests
{
	private readonly PowerSwitch device = new PowerSwitch(new[] { "Router", "Web Server", "Modem" });
	/// <summary>
	/// Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
	/// </summary>
	private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

	public PowerBoxTests()
	{
		this.listener.Start();
		// Serve never returns, so it runs on a background thread that won't keep the test run
		// alive.
		new Thread(() => this.device.Serve(this.listener)) { IsBackground = true }.Start();
	}

	private PowerBox Start()
	{
		var powerBox = new PowerBox("127.0.0.1", ((IPEndPoint)this.listener.LocalEndpoint).Port);
		Assert.True(powerBox.Start());
		return powerBox;
	}

	private static string Plugs(PowerBox powerBox)
	{
		// A timed-out read returns null and fails here with a NullReferenceException.
		return string.Join(" ", powerBox.ReadPlugStatus(5000).Values.Select(plug => plug.Number + plug.Name + (plug.On ? "+" : "-")));
	}

	[Fact]
	public void ReadsEveryPlugOff()
	{
		// The expected name has no space, although the device calls the plug "Web Server".
		Assert.Equal("1Router- 2WebServer- 3Modem-", Plugs(Start()));
	}

	[Fact]
	public void SwitchesOnePlugOnThenOff()
	{
		PowerBox powerBox = Start();
		var plugs = powerBox.ReadPlugStatus(5000);
		powerBox.TurnOn(2, true);
		Assert.Equal("1Router- 2WebServer+ 3Modem-", Plugs(powerBox));
		powerBox.TurnOn(2, false);
		// Later reads return the same dictionary instance, updated in place, so the entry read
		// before switching shows plug 2 off.
		Assert.Same(plugs, powerBox.ReadPlugStatus(5000));
		Assert.False(plugs["2"].On);
	}

	[Fact]
	public void SwitchesAllPlugsOnThenOff()
	{
		PowerBox powerBox = Start();
		powerBox.TurnOn(true);
		Assert.Equal("1Router+ 2WebServer+ 3Modem+", Plugs(powerBox));
		powerBox.TurnOn(false);
		Assert.Equal("1Router- 2WebServer- 3Modem-", Plugs(powerBox));
	}

	[Fact]
	public void SendsItsTerminalType()
	{
		Start();
		// The terminal type arrives on the server thread, so this polls for up to five seconds.
		Assert.True(SpinWait.SpinUntil(() => this.device.TerminalType != null, 5000));
		Assert.Equal("NETWORK-VIRTUAL-TERMINAL", this.device.TerminalType);
	}

	[Fact]
	public void StartFailsWhereNothingListens()
	{
		// With the listener stopped, nothing accepts on that port and Start must return false.
		this.listener.Stop();
		Assert.False(new PowerBox("127.0.0.1", ((IPEndPoint)this.listener.LocalEndpoint).Port).Start());
	}

	[Fact]
	public void StatusTimesOutAfterStop()
	{
		PowerBox powerBox = Start();
		powerBox.Stop();
		Assert.Null(powerBox.ReadPlugStatus(300));
	}
}
