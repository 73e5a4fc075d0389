/*
 * Callback shape for RLPEvent subscribers: a native event's data word and timestamp.
 */
using System;

namespace GHIElectronics.NETMF.Native
{
	public delegate void RLPEventHandler(UInt32 data, DateTime TimeStamp);
}
