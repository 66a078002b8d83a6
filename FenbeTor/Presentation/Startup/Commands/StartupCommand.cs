/*
 * Base class for startup commands. Action identifies the command so it can be rebuilt from the
 * install script, and Type decides how the handler runs the whole batch.
 */
using System;

namespace FenbeTor.Presentation.Startup.Commands
{
	internal abstract class StartupCommand
	{
		protected StartupCommand(StartupAction action, StartupCommandType type)
		{
			this.action = action;
			this.type = type;
		}

		public StartupAction Action
		{
			get { return action; }
		}

		public StartupCommandType Type
		{
			get { return type; }
		}

		public abstract void Execute();

		private readonly StartupAction action;
		private readonly StartupCommandType type;
	}
}
