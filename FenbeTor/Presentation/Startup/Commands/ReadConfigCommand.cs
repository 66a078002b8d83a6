/*
 * Installation command for the ReadConfig action. It holds the path of the copied config file and
 * the application configuration handed over by the command handler.
 */
using FenbeTor.Presentation.Interfaces;
using System.Xml.Serialization;

namespace FenbeTor.Presentation.Startup.Commands
{
	internal class ReadConfigCommand : StartupCommand
	{
		private readonly string configFilePath;
        private IAppConfiguration appConfig;

		public ReadConfigCommand(string configFilePath, IAppConfiguration appConfig)
			: base(StartupAction.ReadConfig, StartupCommandType.Installation)
		{
			this.configFilePath = configFilePath;
			this.appConfig = appConfig;
		}

        public override void Execute()
		{
           
		}
	}
}
