/*
 * Provides static entry points that start and stop the single ZenonServiceContainer, with bool
 * results marshalled as one byte. They also forward project reload and session-expiry events to
 * the container, and each forwarding method does nothing while no container exists.
 */
namespace Everywhere.Service
{
	using System;
	using System.Runtime.InteropServices;
	using Everywhere.Service.Interop;

	public class ZenonServiceControl
	{
		private static ZenonServiceContainer serviceContainer;

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool Start(ushort portHttps, string certificateName, [MarshalAs(UnmanagedType.U1)] bool enableWriteAccess)
		{
			try
			{
                // If a container already exists, Start does nothing and returns true, and its
                // port, certificate and write-access arguments are not applied.
                if(ZenonServiceContainer.GetInstance() == null)
                {
					ZenonInterop.CreateInstance();
                    ZenonServiceContainer.CreateInstance("zendata", portHttps, certificateName, enableWriteAccess);
					ZenonInterop.LogMessage(LogLevel.Msg, "Everywhere service started on HTTPS port " + portHttps.ToString() + ".");
				}
			}
			catch(Exception e)
			{
				// Frees whatever the failed start left behind before reporting false.
				ZenonServiceContainer.FreeInstance();
				ZenonInterop.LogMessage(LogLevel.Error, "Starting Everywhere service failed with exception: " + e.Message);
				return false;
			}

			return true;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool Stop()
		{
			try
			{
				ZenonServiceContainer.FreeInstance();
			}
			catch(Exception e)
			{
				ZenonInterop.LogMessage(LogLevel.Error, "Stopping Everywhere service failed with exception: " + e.Message);
				return false;
			}

			// Reached only when FreeInstance did not throw.
			ZenonInterop.LogMessage(LogLevel.Msg, "Everywhere service has been stopped.");
			return true;
		}

		public static void OnPreProjectReload(string prjName)
		{
            ZenonServiceContainer dataServiceContainer = ZenonServiceContainer.GetInstance();

			if(dataServiceContainer != null)
            {
				dataServiceContainer.OnPreProjectReload(prjName);
            }
		}

		public static void OnPostProjectReload(string prjName)
		{
			ZenonServiceContainer dataServiceContainer = ZenonServiceContainer.GetInstance();

			if(dataServiceContainer != null)
			{
				dataServiceContainer.OnPostProjectReload(prjName);
			}
		}

		public static void RemoveExpiredSessions()
		{
			ZenonServiceContainer dataServiceContainer = ZenonServiceContainer.GetInstance();

			if(dataServiceContainer != null)
			{
				dataServiceContainer.RemoveExpiredSessions();
			}
		}
	}
}
