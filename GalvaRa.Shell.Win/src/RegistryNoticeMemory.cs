/*
 * Stores notice values as registry strings under a current-user key, ProductRegistry.KeyPath
 * unless another path is given. I/O, access and security errors turn into a null read or a false
 * write.
 */
using Microsoft.Win32;

namespace GalvaRa.Shell.Win;

/// <summary>Bildirim kayıtlarını kullanıcı kayıt defterindeki ürün anahtarında tutar; erişim hatasında okuma null, yazma false döner.</summary>
internal sealed class RegistryNoticeMemory : INoticeMemory
{
	private string? _keyPath;

	public RegistryNoticeMemory(string? keyPath = null) => _keyPath = keyPath;

	private string KeyPath => _keyPath ?? ProductRegistry.KeyPath;

	public string? Read(string name)
	{
		try
		{
			using RegistryKey? key = Registry.CurrentUser.OpenSubKey(KeyPath, writable: false);
			// A missing key and a non-string value both read as null.
			return key?.GetValue(name) as string;
		}
		catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
		{
			return null;
		}
	}

	public bool Write(string name, string? value)
	{
		try
		{
			// Null deletes the value, and a missing key or value still counts as success.
			if (value is null)
			{
				using RegistryKey? existing = Registry.CurrentUser.OpenSubKey(KeyPath, writable: true);
				existing?.DeleteValue(name, throwOnMissingValue: false);
				return true;
			}
			using RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath, writable: true)!;
			key.SetValue(name, value, RegistryValueKind.String);
			return true;
		}
		catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
		{
			return false;
		}
	}
}
