/*
 * Ordinary-use command for one book path or URL. Execute touches no files. It raises BookAdded and
 * then BookOpened for the same path, letting the handler report the addition at once and the
 * opening later.
 */
using System;

namespace FenbeTor.Presentation.Startup.Commands
{
	internal class OpenBookCommand : StartupCommand
	{
		private readonly string bookPath;

		public OpenBookCommand(string bookPath)
			: base(StartupAction.OpenBook, StartupCommandType.OrdinalUsing)
		{
			this.bookPath = bookPath;
		}

		public event EventHandler<BookEventArgs> BookAdded;
		public event EventHandler<BookEventArgs> BookOpened;

		public override void Execute()
		{
			RaiseBookAdded();
			RaiseBookOpened();
		}

		private void RaiseBookAdded()
		{
			if (BookAdded != null)
			{
				BookAdded(this, new BookEventArgs(bookPath));
			}
		}

		private void RaiseBookOpened()
		{
			if (BookOpened != null)
			{
				BookOpened(this, new BookEventArgs(bookPath));
			}
		}
	}
}
