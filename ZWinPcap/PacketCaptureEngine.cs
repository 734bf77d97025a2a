/*
 * Declares a public PacketCaptureEngine class that has no members.
 */
namespace ZWinPcap
{
	public class PacketCaptureEngine
	{
	}
}
