/*
 * Turns command-line arguments into startup commands and runs them according to their shared type.
 * Process parses the arguments and classifies the batch. An installation batch only has its
 * actions saved to an XML script, followed by a shutdown request. An uninstallation batch is
 * executed, followed by a shutdown request. An ordinary batch is executed directly. Before an
 * ordinary batch runs, a token file named by the user's Windows SID decides whether the scripted
 * installation actions must first be replayed for this user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Security.Principal;
using System.Xml.Serialization;
using FenbeTor.Presentation.Interfaces;
using FenbeTor.Presentation.Startup.Commands;

namespace FenbeTor.Presentation.Startup
{
	internal class StartupCommandHandler
	{
		private readonly string basePath;
		public const string InstallScriptFileName = "script.xml";

		public const string DefaultLibraryFolderName = "Default library";
		public const string InstallFolderName = "Install";

		public const string UsersTokensFolderName = "Initialized users";

		public const string ConfigFileName = "Config.xml";

		/// <summary>
		/// Creates the base, default library, install and token folders up front, so copying,
		/// script writing and token creation can rely on them.
		/// </summary>
		public StartupCommandHandler(string basePath, string userLibraryPath, IAppConfiguration appConfig)
		{
			this.basePath = basePath;
			Directory.CreateDirectory(this.basePath);

			defaultLibraryPath = Path.Combine(this.basePath, DefaultLibraryFolderName);
			Directory.CreateDirectory(defaultLibraryPath);

			installPath = Path.Combine(this.basePath, InstallFolderName);
			Directory.CreateDirectory(installPath);

			scriptPath = Path.Combine(installPath, InstallScriptFileName);
			usersTokensPath = Path.Combine(installPath, UsersTokensFolderName);
			Directory.CreateDirectory(usersTokensPath);

			userTokenPath = Path.Combine(usersTokensPath, GetCurrentUserSid());

			this.userLibraryPath = userLibraryPath;

			configFilePath = Path.Combine(this.basePath, ConfigFileName);

			this.appConfig = appConfig;
		}

		public event EventHandler ShutdownNeeded;
		public event EventHandler<BookEventArgs> BookAddingRequest;
		public event EventHandler<BookEventArgs> BookOpeningRequest;

		/// <summary>
		/// ArgumentException passes through unchanged, including the one raised for a mixed batch.
		/// Any other failure, such as an IOException from /createlib, is wrapped in
		/// InvalidOperationException.
		/// </summary>
		public void Process(params string[] arguments)
		{
			try
			{
				var handlingCommands = ParseCommand(arguments);
				var commandType = DetectCommandsType(handlingCommands);

				switch (commandType)
				{
					case StartupCommandType.Installation:
						ProcessInstallation(handlingCommands);
						break;
					case StartupCommandType.Uninstallation:
						ProcessUninstallation(handlingCommands);
						break;
					case StartupCommandType.OrdinalUsing:
						ProcessOrdinalUsing(handlingCommands);
						break;
					case StartupCommandType.Mixed:
						throw new ArgumentException ("Arguments define commands with different types, " +
						                                            "for example, installation and ordinal commands, " +
						                                            "that is not allowed.");
				}
			}
			catch (Exception ex)
			{
				if (ex is ArgumentException)
				{
					throw;
				}

				throw new InvalidOperationException("An error occurred during command-line commands processing. " + 
				                                    "See details in inner exception.", ex);
			}
		}

		/// <summary>
		/// Builds commands in argument order. Some options act while parsing, before the batch type
		/// is known. Options that take a value consume the next argument, which must exist and must
		/// not start with a slash. Example: /createlib C:\tmp moves i to 1, copies C:\tmp and adds
		/// FillLibrary.
		/// </summary>
		private List<StartupCommand> ParseCommand(string[] arguments)
		{
			var commands = new List<StartupCommand>();
			for (var i = 0; i < arguments.Length; i++)
			{
				var argument = arguments[i];
				var lowerArgument = argument.ToLower();
				StartupCommand command;

				switch (lowerArgument)
				{
					case "/createlib":
						i++;
						if (i >= arguments.Length || arguments[i].StartsWith("/"))
						{
							// Shutdown is requested before throwing because the caller ignores the
							// exception.
							RaiseShutdownNeeded();
							throw new ArgumentException (string.Format("Command-line parameter \"{0}\" requires additional parameter with temporary library path.",
								argument));
						}
						var tempLibraryPath = arguments[i];
						try
						{
							SaveDefaultLibrary(tempLibraryPath);
						}
						catch (IOException ex)
						{
							RaiseShutdownNeeded();
							throw new IOException ("Default library can not be saved.", ex);
						}
						catch (UnauthorizedAccessException ex)
						{
							RaiseShutdownNeeded();
							throw new UnauthorizedAccessException ("Default library can not be saved.", ex);
						}
						command = CreateCommand(StartupAction.FillLibrary);
						break;
					case "/reg":
						command = CreateCommand(StartupAction.RegisterFileExtensions);
						// Registration runs immediately, and the command is still added to the
						// batch, so the action is also saved to the script for each user.
						ExecuteCommand(command);
						break;
					case "/unreg":
						// The unregister command is added here and the uninstall command at the
						// end of the loop, so the associations go before the folder is deleted.
						command = CreateCommand(StartupAction.Uninstall);
						commands.Add(CreateCommand(StartupAction.UnregisterFileExtensions));
						break;
					case "/createconfig":
						i++;
						if (i >= arguments.Length || arguments[i].StartsWith("/"))
						{
							RaiseShutdownNeeded();
							throw new ArgumentException(string.Format("Command-line parameter \"{0}\" requires additional parameter with temporary library path.",
								argument));
						}
						configTmpPath = arguments[i];
						File.Copy(configTmpPath, configFilePath, true);
						command = CreateCommand(StartupAction.ReadConfig);
						break;
					default:
						if (File.Exists(argument) || lowerArgument.StartsWith("http://"))
						{
							
							var bookPath = argument;
							command = CreateCommand(StartupAction.OpenBook, bookPath);
						}
						else
						{
							throw new ArgumentException(string.Format("Command-line parameter \"{0}\" is unrecognized.", argument));
						}
						break;
				}
                
				commands.Add(command);
			}

			return commands;
		}

		private void RaiseShutdownNeeded()
		{
			if (ShutdownNeeded != null)
			{
				ShutdownNeeded(this, new EventArgs());
			}
		}

		private void RaiseBookAdded(string bookPath)
		{
			if (BookAddingRequest != null)
			{
				BookAddingRequest(this, new BookEventArgs(bookPath));
			}
		}

		private void RaiseBookOpened(string bookPath)
		{
			if (BookOpeningRequest != null)
			{
				BookOpeningRequest(this, new BookEventArgs(bookPath));
			}
		}

		/// <summary>
		/// Forwards each added book, from FillLibrary or OpenBook, as BookAddingRequest right away.
		/// </summary>
		private void OnBookAdded(object sender, BookEventArgs eventArgs)
		{
			RaiseBookAdded(eventArgs.BookPath);
		}

		/// <summary>
		/// Only records the path. If two files are given, both are added but only the second is
		/// reported as opened.
		/// </summary>
		private void OnBookOpened(object sender, BookEventArgs eventArgs)
		{
			lastOpeningBookPath = eventArgs.BookPath;
		}

		/// <summary>
		/// Does not execute the commands; it replaces any earlier script. Shutdown is requested
		/// both on success and before a failure is rethrown.
		/// </summary>
		private void ProcessInstallation(List<StartupCommand> commands)
		{
			try
			{
				using (var scriptStream = new FileStream(scriptPath, FileMode.Create))
				{
					SerializeCommands(commands, scriptStream);
				}
			}
			catch (SecurityException ex)
			{
				RaiseShutdownNeeded();
				throw new SecurityException ("Error occurred during saving installation script saving to the file.", ex);
			}
			catch (IOException ex)
			{
				RaiseShutdownNeeded();
				throw new IOException ("Error occurred during saving installation script saving to the file.", ex);
			}
			catch (InvalidOperationException ex)
			{
				RaiseShutdownNeeded();
				throw new InvalidOperationException("Error occurred during saving installation script saving to the file.",
					ex);
			}
			
			RaiseShutdownNeeded();
		}

		/// <summary>
		/// The first ordinary start for each user replays the script and then creates the empty
		/// token file, so later starts skip the replay. ExecuteCommand swallows failures, so the
		/// token is written even if a scripted command failed.
		/// </summary>
		private void ProcessOrdinalUsing(List<StartupCommand> ordinalCommands)
		{
			if (!File.Exists(userTokenPath))
			{
				List<StartupCommand> installationCommands;
				try
				{
					using (var scriptStream = new FileStream(scriptPath, FileMode.Open, FileAccess.Read))
					{
						installationCommands = DeserializeCommands(scriptStream);
					}
				}
				catch (FileNotFoundException ex)
				{
					throw new FileNotFoundException("Installation script was not found. " + 
						"Maybe installation phase was not performed.", ex);
				}
				catch (InvalidOperationException ex)
				{
					// A malformed script makes the serializer throw InvalidOperationException.
					throw new FileNotFoundException("Installation script can not be loaded.", ex);
				}
				
				installationCommands.ForEach(ExecuteCommand);

				try
				{
					using (new FileStream(userTokenPath, FileMode.Create))
					{
						//it creates user token flag file
					}
				}
				catch (IOException ex)
				{
					throw new IOException("User token file can not be created.", ex);
				}
				catch (SecurityException ex)
				{
					throw new IOException("User token file can not be created.", ex);
				}
			}

			lastOpeningBookPath = null;
			ordinalCommands.ForEach(ExecuteCommand);
			if (lastOpeningBookPath != null)
			{
				RaiseBookOpened(lastOpeningBookPath);
			}
		}

		private void ProcessUninstallation(List<StartupCommand> commands)
		{
			commands.ForEach(ExecuteCommand);
			
			RaiseShutdownNeeded();
		}

		private void ExecuteCommand(StartupCommand command)
		{
			try
			{
				command.Execute();
			}
			catch (Exception)
			{
					//this is not good to ignore exception in such way,
					//but I hope that command fails not very often, and our small application will work even 
					//if something user specific wrong.
			}
		}

		/// <summary>
		/// Copies only the top-level files, deleting any same-named destination file first. Files
		/// already in the default library but absent from the source stay where they are.
		/// </summary>
		private void SaveDefaultLibrary(string tempLibraryPath)
		{
			foreach (var sourceBookPath in Directory.GetFiles(tempLibraryPath))
			{
				var fileName = Path.GetFileName(sourceBookPath);
				var destinationBookPath = Path.Combine(defaultLibraryPath, fileName);

				if (File.Exists(destinationBookPath))
				{
					File.Delete(destinationBookPath);
				}

				File.Copy(sourceBookPath, destinationBookPath);
			}
		}

		/// <summary>
		/// An empty batch, for example a start with no arguments, counts as ordinary use, so the
		/// per-user installation check still runs.
		/// </summary>
		private StartupCommandType DetectCommandsType(IEnumerable<StartupCommand> commands)
		{
			// I simply use very good granted hypothesis, which is valid in the environment where the program is used,
			// that on each command line there are commands only one type. And I use here a bad algorithm to determine 
			// the commands' type, in spite of it is greater than should be. First, this algoritm iterates throungh whole 
			// collection of commands, and only then force StartupProccessor to execute them in specific manner. 
			// Ofcourse, it is possible to create much more efficient algorithm, that will return the type on the first
			// distinction, but who cares? :)

			StartupCommandType? type = null;
			foreach (var command in commands)
			{
				if (!type.HasValue)
				{
					type = command.Type;
				}
				else if (type != command.Type)
				{
					// Example: /reg followed by a book path gives Installation, then OrdinalUsing,
					// so the batch becomes Mixed.
					type = StartupCommandType.Mixed;
					break;
				}
			}

			return type.HasValue ? type.Value : StartupCommandType.OrdinalUsing;
		}

		/// <summary>
		/// Rebuilds a command from its action and wires in this handler's paths and events. Only
		/// OpenBook reads a parameter, and without one it ends in ArgumentException.
		/// </summary>
		private StartupCommand CreateCommand(StartupAction action, params string[] parameters)
		{
			StartupCommand createdCommand;
			switch (action)
			{
				case StartupAction.RegisterFileExtensions:
					createdCommand = new RegisterFileExtensionsCommand();
					break;
				case StartupAction.FillLibrary:
					var fillLibraryCommand = new FillLibraryCommand(defaultLibraryPath, userLibraryPath);
					fillLibraryCommand.BookAdded += OnBookAdded;
					createdCommand = fillLibraryCommand;
					break;
				case StartupAction.UnregisterFileExtensions:
					createdCommand = new UnregisterFileExtensionsCommand();
					break;
				case StartupAction.OpenBook:
					try
					{
						var openBookCommand = new OpenBookCommand(parameters[0]);
						openBookCommand.BookAdded += OnBookAdded;
						openBookCommand.BookOpened += OnBookOpened;
						createdCommand = openBookCommand;
					}
					catch (IndexOutOfRangeException)
					{
						throw new ArgumentException(string.Format("{0} action requires one parameter with temporary library path.",
							action));
					}
					break;
				case StartupAction.Uninstall:
					createdCommand = new UninstallCommand(basePath);
					break;
				case StartupAction.ReadConfig:
					createdCommand = new ReadConfigCommand(configFilePath, appConfig);
					break;
				default:
					throw new ArgumentException("Command was not found for specific action.");
			}

			return createdCommand;
		}

		/// <summary>
		/// The script is a plain list of StartupAction values under a Commands root; parameters are
		/// not saved.
		/// </summary>
		private XmlSerializer CreateCommandsSerializer()
		{
			return new XmlSerializer(typeof (List<StartupAction>), new XmlRootAttribute("Commands"));
		}

		private void SerializeCommands(List<StartupCommand> commands, Stream stream)
		{
			var actions = new List<StartupAction>();
			commands.ForEach(command => actions.Add(command.Action));

			var serializer = CreateCommandsSerializer();
			var namespaces = new XmlSerializerNamespaces();
			// Empty prefix and namespace stop the default xmlns attributes from appearing on the
			// root.
			namespaces.Add(String.Empty, String.Empty);
			serializer.Serialize(stream, actions, namespaces);
		}

		private List<StartupCommand> DeserializeCommands(Stream stream)
		{
			var serializer = CreateCommandsSerializer();
			var actions = (List<StartupAction>) serializer.Deserialize(stream);
			var commands = new List<StartupCommand>();
			// An action that CreateCommand rejects, such as OpenBook without a path, is skipped
			// instead of failing the whole script.
			foreach (var action in actions)
			{
				try
				{
					commands.Add(CreateCommand(action));
				}
				catch (ArgumentException)
				{
					//just ignore unrecognized commands, it may conflict with installation script
					//created on other versions
				}
			}

			return commands;
		}

		/// <summary>
		/// Returns the SID string of the account running the process.
		/// </summary>
		private string GetCurrentUserSid()
		{
			return WindowsIdentity.GetCurrent().User.Value;
		}
		
		private IAppConfiguration appConfig;
		private readonly string installPath;
		private readonly string scriptPath;
		private readonly string usersTokensPath;
		private readonly string userTokenPath;
		private readonly string defaultLibraryPath;
		private readonly string userLibraryPath;
		private string lastOpeningBookPath = null;
		private string configTmpPath;
		private string configFilePath;

	}
}
