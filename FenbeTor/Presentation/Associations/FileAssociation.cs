using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;

using Microsoft.Win32;

namespace FenbeTor.Presentation.Associations
{
    ///<summary>An instance of this class manages the file type association for one file type.</summary>
    public class FileAssociation
    {
        #region Public methods and properties

        /// <summary>Extensions supported by our program.</summary>
        public static string[] SupportedFileTypes 
        {
            get => supportedFileTypes; 
            set => supportedFileTypes = value; 
        }

        /// <summary>
        /// Shared by all instances, like SupportedFileTypes.
        /// </summary>
        public static string[] FileTypesToRegister
        {
            get => fileTypesToRegister;
            set => fileTypesToRegister = value;
        }

        ///<summary>Is our program an OS-known file viewer?</summary>
        ///<remarks>Tests for the shell\open\command subkey of HKCU\Software\Classes\&lt;programmatic id&gt;.</remarks>
        public bool IsProgramRegistered => IsProgramRegisteredInt(Registry.CurrentUser);
        ///<summary>Is our program a default file opener?</summary>
        ///<remarks>Test parameter ProgId of HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\&lt;extension&gt;\UserChoice.</remarks>
        public bool IsDefaultProgram => IsDefaultProgramInt(Registry.CurrentUser);
        ///<summary>Is our program put in the open-with dialog list?</summary>
        ///<remarks>Test HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\&lt;extension&gt;\OpenWithProgids\&lt;programmatic id&gt;.</remarks>
        public bool IsProgramInOpenWithDialog => IsProgramInOpenWithDialogInt(Registry.CurrentUser);

        /// <summary>
        /// Registers our program as a viewer capable of handling the <see cref="SupportedFileTypes"/> extensions.
        /// Opening a file via this program's entry in the Open With dialog will pass its path as a command line parameter.
        /// </summary>
        /// <remarks>
        /// Access errors while writing to the registry are ignored.
        /// </remarks>
        public void RegisterProgram()
        {
            // Registry access errors are swallowed, so a partly written registration can remain.
            try
            {
                RegisterProgram(Registry.CurrentUser);
            }
            catch (UnauthorizedAccessException)
            {
                // Ignore this exception
            }
            catch (SecurityException)
            {
                // Ignore this exception
            }

            // Sent even when the writes failed, so Explorer rereads associations either way.
            NotifyAboutAssociationsChanging();
        }
        /// <summary>Unregisters the program as a viewer of the supported file types.</summary>
        ///<remarks>
        ///Access errors while writing to the registry are ignored.
        /// </remarks>
        public void UnregisterProgram()
        {
            try
            {
                UnregisterProgram(Registry.CurrentUser);
            }
            catch (UnauthorizedAccessException)
            {
                // Ignore this exception
            }
            catch (SecurityException)
            {
                // Ignore this exception
            }

            NotifyAboutAssociationsChanging();
        }
        /// <summary>
        /// Adds our program to the Open with dialog box as an option to open files of the extension and
        /// sets our program as the default file type handler for it.
        /// </summary>
        /// <exception cref="InvalidOperationException">The <see cref="FileAssociation"/> object must be constructed with the extension parameter to use these methods.</exception>
        ///<remarks>
        ///Access errors while writing to the registry are ignored.
        /// </remarks>
        public void Register()
        {
            // Throws before any registry write, so a misused instance changes nothing.
            ThrowIfNoExtensionSpecified();

            try
            {
                var currentUserKey = Registry.CurrentUser;
                // Must come first: this also registers the program, so the ProgId written next
                // into UserChoice names an existing shell\open\command key.
                AddProgramToOpenWithDialog(currentUserKey);
                SetAsDefaultProgram(currentUserKey);
            }
            catch (UnauthorizedAccessException)
            {
                // Ignore this exception
            }
            catch (SecurityException)
            {
                // Ignore this exception
            }

            NotifyAboutAssociationsChanging();
        }
        ///<summary>Unregisters the extension given in the constructor.</summary>
        ///<remarks>
        ///Our program will no longer be a default handler for that file type and will not be present in Open With dialog box.
        ///Access errors while writing to the registry are ignored.
        /// </remarks>
        /// <exception cref="InvalidOperationException">The <see cref="FileAssociation"/> object must be constructed with the extension parameter to use these methods.</exception>
        public void Unregister()
        {
            ThrowIfNoExtensionSpecified();

            try
            {
                var currentUserKey = Registry.CurrentUser;
                // Reverse order of Register. The program's own Software\Classes keys stay;
                // UnregisterProgram removes those.
                RemoveDefaultProgram(currentUserKey);
                RemoveProgramFromOpenWithDialog(currentUserKey);
            }
            catch (UnauthorizedAccessException)
            {
                // Ignore this exception
            }
            catch (SecurityException)
            {
                // Ignore this exception
            }

            NotifyAboutAssociationsChanging();
        }

        #endregion Public methods and properties

        #region Interaction with Windows

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(HChangeNotifyEventID wEventId, HChangeNotifyFlags uFlags, IntPtr dwItem1, IntPtr dwItem2);

        private static void NotifyAboutAssociationsChanging()
        {
            // For an association change both item pointers are passed as null.
            SHChangeNotify(HChangeNotifyEventID.SHCNE_ASSOCCHANGED, HChangeNotifyFlags.SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>Returns true if this is Windows Vista OS or higher.</summary>
        private static bool HasUserChoiceSubkey()
        {
            // Major version 6 is Vista. Below that there is no UserChoice subkey, and ProgId sits
            // on the extension key itself.
            return System.Environment.OSVersion.Version.Major >= 6;
        }

        /// <summary>Gets an absolute path to the startup executable.</summary>
        private static string GetApplicationPath()
        {
            var codeBase = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().CodeBase;
            var uri = new Uri(codeBase);
            return uri.LocalPath;
        }
        /// <summary>
        /// Gets a programmatic id identifying our program: the executable's file name without extension.
        /// This name is also used to create any registry keys as necessary.
        /// </summary>
        private static string GetProgrammaticId()
        {
            // For C:\Apps\Reader.exe this is "Reader". Renaming the executable changes every key
            // path, and keys under the old name are left behind.
            return Path.GetFileNameWithoutExtension(GetApplicationPath());
        }
        /// <summary>Gets the name of the executable file.</summary>
        private static string GetExecutableName()
        {
            return Path.GetFileName(GetApplicationPath());
        }
        /// <summary>
        /// Creates a command line string that can be used as a registry value.
        /// The command will contain the quoted path to our program's executable followed by the string
        /// "%L" (including the quotes), which passes the path of the file to open as a command
        /// line argument.
        /// </summary>
        private static string GetFileOpenCommand()
        {
            // For C:\Program Files\Reader.exe this gives "C:\Program Files\Reader.exe" "%L".
            return string.Format("\"{0}\" \"%L\"", GetApplicationPath()); // These quotes must remain if the path contains spaces
        }
        /// <summary>
        /// Creates a string that can be used as a registry value for this program's default icon:
        /// the quoted path to our startup executable followed by the icon index 0.
        /// </summary>
        private static string GetIconPath()
        {
            // For C:\Apps\Reader.exe this gives "C:\Apps\Reader.exe",0, which selects the first
            // icon in the executable.
            return string.Format("\"{0}\",0", GetApplicationPath()); // These quotes must remain if the path contains spaces        
        }
        /// <summary>Registers both as a file viewer and as a new recommended application.</summary>
        private void RegisterProgram(RegistryKey userKey)
        {
            RegisterProgramAsFileViewer(userKey);
            // Uses the static SupportedFileTypes. With an empty array the SupportedTypes key is
            // created with no values.
            RegisterProgramAsRecommended(userKey, SupportedFileTypes);
        }
        /// <summary>
        /// Registers our program in two ways:
        /// 1) making an entry in the Registry with the command that opens a file
        /// 2) Making an entry in the Registry that sets a default icon for our program
        /// </summary>
        private void RegisterProgramAsFileViewer(RegistryKey userKey)
        {
            // CreateSubKey creates missing parent keys and opens the key if it already exists, so
            // repeating the call overwrites rather than fails.
            using (var key = userKey.CreateSubKey(applicationFileOpenKeyPath))
            {
                if (key != null)
                {
                    // The empty name addresses the key's default (unnamed) value.
                    key.SetValue(string.Empty, GetFileOpenCommand()); // Set the default value for this key to the command to invoke.
                }
            }

            using (var key = userKey.CreateSubKey(applicationDefaultIconKeyPath))
            {
                if (key != null)
                {
                    key.SetValue(string.Empty, GetIconPath()); // Set the default value for this key to the path of the icon
                }
            }
        }
        /// <summary>Registers our program as a new recommended application.</summary>
        private void RegisterProgramAsRecommended(RegistryKey userKey, System.Collections.Generic.IEnumerable<string> supportedFileTypes)
        {
            using (var key = userKey.CreateSubKey(recommendedApplicationFileOpenKeyPath))
            {
                if (key != null)
                {
                    key.SetValue(string.Empty, GetFileOpenCommand()); // Set the default value for this key to the command to invoke.
                }
            }

            using (var key = userKey.CreateSubKey(recommendedApplicationSupportedTypesKeyPath))
            {
                if (key != null)
                {
                    foreach (var fileType in supportedFileTypes)
                    {
                        // Entries must lack the leading dot: "pdf" becomes ".pdf", while ".pdf"
                        // would become "..pdf". The extension is the value name and the data is
                        // empty; duplicates overwrite one value.
                        key.SetValue("." + fileType, string.Empty);
                    }
                }
            }
        }

        /// <summary>Unregisters the program as a viewer of the supported file types.</summary>
        private void UnregisterProgram(RegistryKey userKey)
        {
            try
            {
                // Also removes the shell\open\command and DefaultIcon keys beneath it. This
                // overload throws ArgumentException when the key is absent.
                userKey.DeleteSubKeyTree(applicationKeyPath);
            }
            catch (ArgumentException)
            {
                // Ignore this exception, if the key doesn't exist, nothing needs to be done here
            }

            try
            {
                userKey.DeleteSubKeyTree(recommendedApplicationKeyPath);
            }
            catch (ArgumentException)
            {
                // Ignore this exception, if the key doesn't exist, nothing needs to be done here
            }
        }

        /// <summary>Is our program registered as a file viewer?</summary>
        private bool IsProgramRegisteredInt(RegistryKey userKey)
        {
            using (var key = userKey.OpenSubKey(applicationFileOpenKeyPath))
            {
                return key != null;
            }
        }

        /// <summary>Is our program registered as an option for opening files of the extension?</summary>
        private bool IsProgramInOpenWithDialogInt(RegistryKey userKey)
        {
            if (!IsProgramRegisteredInt(userKey))
                return false;

            using (var key = userKey.OpenSubKey(explorerExtensionOpenWithKeyPath))
            {
                // The value must exist and be an empty string. A non-string value counts as
                // absent.
                return key != null && (key.GetValue(programmaticId) as string) == string.Empty;
            }
        }

        /// <summary>Puts our program as an option for opening files of the extension.</summary>
        private void AddProgramToOpenWithDialog(RegistryKey userKey)
        {
            // The private overload, so access errors reach the caller's catch instead of being
            // swallowed here.
            RegisterProgram(userKey);

            using (var key = userKey.CreateSubKey(explorerExtensionOpenWithKeyPath))
            {
                if (key != null)
                {
                    key.SetValue(programmaticId, string.Empty);
                }
            }
        }

        /// <summary>Removes our program from the options for opening files of the extension.</summary>
        private void RemoveProgramFromOpenWithDialog(RegistryKey userKey)
        {
            using (var key = userKey.CreateSubKey(explorerExtensionOpenWithKeyPath))
            {
                if (key != null)
                {
                    // false makes a missing value a no-op.
                    key.DeleteValue(programmaticId, false);
                }
            }
        }
        /// <summary>Is our program the default program for the extension?</summary>
        private bool IsDefaultProgramInt(RegistryKey userKey)
        {
            // Chained checks: being default also requires the Open With entry and the program
            // registration.
            if (!IsProgramInOpenWithDialogInt(userKey))
                return false;

            using (var key = userKey.OpenSubKey(explorerExtensionUserChoiceKeyPath))
            {
                // Ordinal, case-sensitive match against the executable-derived ProgId.
                return key != null && (key.GetValue(ProgrammaticIdParameter) as string) == programmaticId;
            }
        }

        /// <summary>Sets our program as a default program for the specified file type extension.</summary>
        private void SetAsDefaultProgram(RegistryKey userKey)
        {
            // Any existing choice is cleared first. On Vista and later the key is deleted and
            // recreated rather than just having its value overwritten.
            RemoveDefaultProgram(userKey);

            using (var key = userKey.CreateSubKey(explorerExtensionUserChoiceKeyPath))
            {
                if (key != null)
                {
                    key.SetValue(ProgrammaticIdParameter, programmaticId);
                }
            }
        }

        /// <summary>Removes our program as a default program for the specified file type extension.</summary>
        private void RemoveDefaultProgram(RegistryKey userKey)
        {
            // Vista and later: the whole UserChoice key goes, and a missing key is tolerated.
            // Earlier systems: the path is the extension key itself, which also holds
            // OpenWithProgids, so only the ProgId value is removed.
            if (HasUserChoiceSubkey()) // Vista or later
            {
                userKey.DeleteSubKey(explorerExtensionUserChoiceKeyPath, false);
            }
            else // Pre-Vista
            {
                using (var key = userKey.CreateSubKey(explorerExtensionUserChoiceKeyPath))
                {
                    if (key != null)
                    {
                        key.DeleteValue(ProgrammaticIdParameter, false);
                    }
                }
            }
        }

        /// <summary>Throws InvalidOperationException is FileAssociation object was constructed without extension parameter.</summary>
        private void ThrowIfNoExtensionSpecified()
        {
            // Only the extension constructor sets this path, so null marks an instance made
            // without an extension.
            if (string.IsNullOrEmpty(explorerExtensionOpenWithKeyPath))
            {
                throw new InvalidOperationException("Interaction with extension requires extension specifying in constructor parameter.");
            }
        }

        #endregion Interaction with Windows

        #region Private variables

        private readonly string applicationKeyPath;
        private readonly string recommendedApplicationKeyPath;
        private readonly string applicationFileOpenKeyPath;
        private readonly string recommendedApplicationFileOpenKeyPath;
        private readonly string recommendedApplicationSupportedTypesKeyPath;
        private readonly string applicationDefaultIconKeyPath;
        private readonly string programmaticId;
        private readonly string explorerExtensionOpenWithKeyPath;
        private readonly string explorerExtensionUserChoiceKeyPath;

        /// <summary>
        /// Static and shared by every instance. Empty until assigned.
        /// </summary>
        private static string[] supportedFileTypes = new string[0];
        private static string[] fileTypesToRegister = new string[0];

        private const string ApplicationsKeyPath = @"Software\Classes";
        private const string RecommendedApplicationsKeyPath = @"Software\Classes\Applications";
        private const string ExplorerExtensionsKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts";
        private const string ProgrammaticIdParameter = "ProgId";

        #endregion Private variables

        #region Constructors

        ///<summary>Default constructor simply initializes application fields.</summary>
        public FileAssociation()
        {
            // Must be set first; every path below depends on it.
            programmaticId = GetProgrammaticId();

            // Gives, for example, Software\Classes\Reader and
            // Software\Classes\Reader\shell\open\command.
            applicationKeyPath = Path.Combine(ApplicationsKeyPath, programmaticId);
            applicationFileOpenKeyPath = Path.Combine(applicationKeyPath, @"shell\open\command");
            applicationDefaultIconKeyPath = Path.Combine(applicationKeyPath, @"DefaultIcon");

            // Keyed by the file name with extension, such as Applications\Reader.exe, unlike the
            // ProgId key above.
            recommendedApplicationKeyPath = Path.Combine(RecommendedApplicationsKeyPath, GetExecutableName());
            recommendedApplicationFileOpenKeyPath = Path.Combine(recommendedApplicationKeyPath, @"shell\open\command");
            recommendedApplicationSupportedTypesKeyPath = Path.Combine(recommendedApplicationKeyPath, @"SupportedTypes");
        }

        ///<summary>Full constructor initializes every field.</summary>
        public FileAssociation(string extension)
            : this() // This should ensure all other fields' initialization.
        {
            // Expects the extension without a dot: "pdf" becomes ".pdf".
            extension = string.Format(".{0}", extension);

            var explorerExtensionKeyPath = Path.Combine(ExplorerExtensionsKeyPath, extension);
            explorerExtensionOpenWithKeyPath = Path.Combine(explorerExtensionKeyPath, @"OpenWithProgids");
            // For example FileExts\.pdf\UserChoice, or FileExts\.pdf itself before Vista.
            explorerExtensionUserChoiceKeyPath = HasUserChoiceSubkey() ? Path.Combine(explorerExtensionKeyPath, @"UserChoice") : explorerExtensionKeyPath;
        }
        #endregion Constructors
    }
}
