/*
 * Installation command that copies every top-level file of the default library into the user's
 * library, overwriting any same-named files. It raises BookAdded with each destination path. A
 * failing copy ends Execute, and the remaining files are skipped.
 */
using System;
using System.IO;

namespace FenbeTor.Presentation.Startup.Commands
{
	internal class FillLibraryCommand : StartupCommand
	{

		private readonly string defaultLibraryPath;
		private readonly string userLibraryPath;

		public FillLibraryCommand(string defaultLibraryPath, string userLibraryPath)
			: base(StartupAction.FillLibrary, StartupCommandType.Installation)
		{
			this.defaultLibraryPath = defaultLibraryPath;
			this.userLibraryPath = userLibraryPath;
		}

		public event EventHandler<BookEventArgs> BookAdded;

		public override void Execute()
		{
			foreach (var defaultBookPath in Directory.GetFiles(defaultLibraryPath))
			{
				var fileName = Path.GetFileName(defaultBookPath);
				var userBookPath = Path.Combine(userLibraryPath, fileName);
				// Copies first and announces afterwards, so subscribers receive a path that
				// already exists.
				File.Copy(defaultBookPath, userBookPath, true);
				RaiseBookAdded(userBookPath);
			}
		}

		private void RaiseBookAdded(string bookPath)
		{
			if (BookAdded != null)
			{
				BookAdded(this, new BookEventArgs(bookPath));
			}
		}
	}
}
