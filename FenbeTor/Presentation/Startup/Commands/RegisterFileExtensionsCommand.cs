/*
 * Installation command that creates a FileAssociation for each type in
 * FileAssociation.FileTypesToRegister and registers it, one type after another.
 */
using FenbeTor.Presentation.Associations;

namespace FenbeTor.Presentation.Startup.Commands
{
	internal class RegisterFileExtensionsCommand : StartupCommand
	{
		public RegisterFileExtensionsCommand()
			: base(StartupAction.RegisterFileExtensions, StartupCommandType.Installation) {}

		public override void Execute()
		{
			foreach (var fileType in FileAssociation.FileTypesToRegister)
			{
				var fileAssociation = new FileAssociation(fileType);
				fileAssociation.Register();
			}
		}
	}
}
