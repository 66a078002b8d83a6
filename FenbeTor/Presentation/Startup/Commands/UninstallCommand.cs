/*
 * Uninstallation command that recursively deletes the base folder given by the handler, including
 * the default library, the install script and the user tokens.
 */
using System.IO;

namespace FenbeTor.Presentation.Startup.Commands
{
	internal class UninstallCommand : StartupCommand
	{
		private readonly string basePath;

		public UninstallCommand(string basePath)
			: base(StartupAction.Uninstall, StartupCommandType.Uninstallation)
		{
			this.basePath = basePath;
		}

		public override void Execute()
		{
			Directory.Delete(basePath, true);
		}
	}
}
