/*
 * Registers the program as a Windows service for install tools: it runs under LocalSystem, starts
 * automatically, and uses Program.ServiceName as both its name and display name.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace rallavio.unitman.client
{
	/// <summary>
	/// Установщик службы для --install / --uninstall.
	/// </summary>
	[RunInstaller(true)]
	public class ProjectInstaller : Installer
	{
		public ProjectInstaller()
		{
			Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
			Installers.Add(new ServiceInstaller { ServiceName = Program.ServiceName, DisplayName = Program.ServiceName, StartType = ServiceStartMode.Automatic });
		}
	}
}
