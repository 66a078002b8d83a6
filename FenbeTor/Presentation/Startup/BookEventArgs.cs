/*
 * Event data carrying the path of a book that was added or opened.
 */
using System;

namespace FenbeTor.Presentation.Startup
{
	internal class BookEventArgs : EventArgs
	{
		private readonly string bookPath;

		public BookEventArgs(string bookPath)
		{
			this.bookPath = bookPath;
		}

		public string BookPath
		{
			get { return bookPath; }
		}
	}
}
