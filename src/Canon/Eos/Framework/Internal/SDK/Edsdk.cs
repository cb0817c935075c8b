/*
 * Declares the native EdsGetEvent entry point imported from EDSDK.dll.
 */
using System.Runtime.InteropServices;

namespace Canon.Eos.Framework.Internal.SDK
{
	internal static class Edsdk
	{
		[DllImport("EDSDK.dll")]
		public static extern uint EdsGetEvent();
	}
}
