/*
 * Lists the lifecycle states of an event, numbered 0 through 4.
 */
using System.Xml.XPath;

namespace Obnodex.Core
{
	internal enum MvTEventState
	{
		UNDEFINED = 0,
		ATOMIC = 1,
		OPEN = 2,
		UPDATE = 3,
		CLOSE = 4
	}
}
