/*
 * Uninstallation command that unregisters the association for each type in
 * FileAssociation.SupportedFileTypes. It then unregisters the program itself through a
 * parameterless FileAssociation.
 */
using FenbeTor.Presentation.Associations;

namespace FenbeTor.Presentation.Startup.Commands
{
	internal class UnregisterFileExtensionsCommand : StartupCommand
	{
		public UnregisterFileExtensionsCommand()
			: base(StartupAction.UnregisterFileExtensions, StartupCommandType.Uninstallation) { }

		public override void Execute()
		{
			foreach (var fileType in FileAssociation.SupportedFileTypes)
			{
				var fileAssociation = new FileAssociation(fileType);
				fileAssociation.Unregister();
			}

			new FileAssociation().UnregisterProgram();
		}
	}
}
