/*
 * One plug's number, name and on state, all settable.
 */
namespace Lornevia.CommonAndInterfaces.ManagedInterfaces
{
	public interface IPlugStatus
	{
		int Number { get; set; }
		string Name { get; set; }
		bool On { get; set; }
	}
}
