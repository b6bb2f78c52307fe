/*
 * Declares starting, stopping, reading plug states within a timeout, and switching one or all
 * plugs.
 */
using System.Collections.Generic;

namespace Lornevia.CommonAndInterfaces.ManagedInterfaces
{
	public interface IPowerBox
	{
		Dictionary<string, IPlugStatus> ReadPlugStatus(int timeout);
		bool Start();
		void Stop();
		void TurnOn(int plugNo, bool on);
		void TurnOn(bool on);
	}
}
