using System;
using System.IO;
using System.Security;
using Microsoft.Win32;
using System.Windows;

namespace FenbeTor.Configuration {
	/// <summary>
	/// Describes a single configuration in HKCU registry key.
	/// </summary>
	/// <remarks>
	/// Thread-safety: all methods and properties exposed here are not thread-safe.
	/// </remarks>
	internal class RegistryConfiguration : IConfiguration, IDisposable {
		private readonly RegistryKey hive;
		private readonly string keyPath;

		private RegistryKey key;
		private bool isDisposed;

		/// <summary>
		/// Initializes a new instance of the <see cref="RegistryConfiguration"/> class.
		/// </summary>
		public RegistryConfiguration (RegistryKey hive, string keyPath) {
			this.hive = hive;
			this.keyPath = keyPath;

			// If the key cannot be created or opened, key stays null. Reads then return the
			// default and SetParameter throws.
			try {
				key = hive.CreateSubKey(keyPath);
			} catch (SecurityException) {
			} catch (UnauthorizedAccessException) {
			}
		}

		/// <summary>
		/// Returns value of a specified parameter with given name.
		/// </summary>
		public TValue GetParameter<TValue> (string parameterName, TValue defaultValue) {
			TValue result = defaultValue;
			try {
				if (key != null) {
					// GetValue returns defaultValue for a missing value. A stored value of another
					// type fails the cast, which is caught, so the default is returned.
					result = (TValue)key.GetValue(parameterName, defaultValue);
				}
			} catch (SecurityException) {
			} catch (UnauthorizedAccessException) {
			} catch (IOException) {
			} catch (InvalidCastException) {
			}

			return result;
		}

		/// <summary>
		/// Sets value of the parameter with the given name.
		/// </summary>
		/// <exception cref="System.Security.SecurityException">The user does not have the
		/// permissions required to create rootKey key in the registry.</exception>
		public void SetParameter (string parameterName, object newValue) {
			// A null key means the constructor or a failed recreation could not open the key.
			if (key == null) {
				throw new SecurityException("The user does not have the permissions required to " +
					"modify registry keys.");
			}

			key.SetValue(parameterName, newValue);
		}

		/// <summary>
		/// Removes all parameters of this configuration.
		/// </summary>
		public void RemoveAllParameters () {
			if (key != null) {
				// The handle is closed before the subtree is deleted and a fresh key is created at
				// the same path.
				key.Close();
				try {
					hive.DeleteSubKeyTree(keyPath);
					key = hive.CreateSubKey(keyPath);
				} catch (ArgumentException) {
				} catch (IOException) {
				} catch (SecurityException) {
				} catch (UnauthorizedAccessException) {
				}
			}
		}

		#region Dispose pattern

		/// <summary>
		/// Closes the registry key saved in the constructor.
		/// </summary>
		public void Dispose () {
			// Repeated calls do nothing after the first.
			if (isDisposed) {
				return;
			}

			if (key != null) {
				key.Close();
			}

			GC.SuppressFinalize(this);
			isDisposed = true;
		}
		#endregion
	}
}
