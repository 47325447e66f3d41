#region using

using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
#endregion

namespace EVDANO.Licensing {
	/// <summary>
	/// The properties of this computer that the licence codes are made from, read through what
	/// .NET itself offers on every system.
	/// </summary>
	public static class Rechnereigenschaften {
		/// <summary>
		/// The physical address of the first network interface that is up and not loopback, its
		/// bytes as hex joined by ':'.
		/// </summary>
		public static string GetMacAddress() {
			foreach( NetworkInterface oInterface in NetworkInterface.GetAllNetworkInterfaces() ) {
				byte[] abAddress = oInterface.GetPhysicalAddress().GetAddressBytes();
				if( oInterface.OperationalStatus == OperationalStatus.Up &&
					oInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback && abAddress.Length > 0 ) {
					return BitConverter.ToString( abAddress ).Replace( '-', ':' );
				}
			}
			return "";
		}
		/// <summary>
		/// One entry per logical processor: the architecture and the processor's number, e.g. "X64-0".
		/// </summary>
		public static string[] GetCpuIDs() {
			string[] asCpuIDs = new string[Environment.ProcessorCount];
			for( int i = 0; i < asCpuIDs.Length; i++ ) {
				asCpuIDs[i] = RuntimeInformation.ProcessArchitecture + "-" + i;
			}
			return asCpuIDs;
		}
		/// <summary>
		/// The size in bytes of the drive that holds the runtime's own files, as text.
		/// </summary>
		public static string GetSystemDrive() {
			DriveInfo oDrive = new DriveInfo( Path.GetPathRoot( typeof( object ).Assembly.Location ) );
			return oDrive.TotalSize.ToString();
		}
	}
}
