/*
 * Walks the registry under HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet depth first, and in each
 * key holding a value whose name matches the search value (ignoring case) writes a DWORD value, or
 * deletes it with /clean. Main reads the flags into locals and the static mode fields, then starts
 * LookForAndAddKey, which recurses into subkeys before checking the key's own values. The static
 * keyFound flag is shared by every recursion level; once set, the rest of the walk is cut short
 * unless /full was given. /? only prints help.
 */
using System;
using Microsoft.Win32;

namespace Set_Full_RGB
{
	class Program
	{
		/// <summary>
		/// Set by a successful add or removal, or by finding the value already gone on removal;
		/// read at every recursion level to stop the walk.
		/// </summary>
		static bool keyFound = false;
		static bool createValue = true;
		/// <summary>
		/// Set by /full so the walk goes on after the first match.
		/// </summary>
		static bool createAllValues = false;

		static void Main(string[] args)
		{
			string[] KeySearchStart = new string[] { @"SYSTEM\CurrentControlSet" };
			string searchValue = "NV_Modes";
			string valueName = "SetDefaultFullRGBRangeOnHDMI";
			int value = 1;
			if (args.Length == 1 && args[0] == "/?")
			{
				// Setting a width the console can't take throws ArgumentOutOfRangeException, which
				// is ignored so help still prints.
				if (Console.BufferWidth < 80 || Console.WindowWidth < 80)
                {
					try
                    {
						Console.WindowWidth = 80;
						Console.BufferWidth = 80;
					}catch(ArgumentOutOfRangeException)
                    {

                    }
                }
				Console.WriteLine();
				Console.WriteLine("Edits the registry to force the Nvidia driver to use Full RGB over HDMI\n");
				Console.WriteLine("SetFullRGB.exe [optional flags]\n\n");
				Console.WriteLine("/clean\t\tRemoves the Full RGB registry setting (uninstalls the key).\n");
				Console.WriteLine("/full\t\tForces the program to add the entry to all keys.\n\t\tUsually not needed since the one key will get\n\t\treplicated to all other keys.\n");
				Console.WriteLine("/searchvalue\tSets the value to look for when deciding if the\n\t\tcurrent key is the correct driver key.\n\t\t(Defaults to NV_Modes).\n");
				Console.WriteLine("/valuename\tName of the value to add.\n\t\t(Defaults to SetDefaultFullRGBRangeOnHDMI).\n");
				Console.WriteLine("/value\t\tValue to add.\n\t\tThis must be an integer as it is a Dword in the registry.\n\t\t(Defaults to 1).");
			}
			else
			{
				if (args.Length > 0) //there are flags to check
				{
					for (int i = 0; i < args.Length; i++)
					{
						switch (args[i].ToLower())
						{
							case "/clean":
								createValue = false;
								break;

							case "/full":
								createAllValues = true;
								break;

							case "/searchvalue":
								// An operand is taken only if one follows and it doesn't start
								// with "/"; the loop then still visits that operand, which falls
								// to the default case.
								if (args.Length > (i + 1) && !args[i + 1].StartsWith("/"))
								{
									searchValue = args[i + 1];
								}
								break;

							case "/valuename":
								if (args.Length > (i + 1) && !args[i + 1].StartsWith("/"))
								{
									valueName = args[i + 1];
								}
								break;

							case "/value":
								if (args.Length > (i + 1) && !args[i + 1].StartsWith("/"))
								{
									// TryParse sets value to 0 when the text isn't an integer, so
									// "/value abc" writes 0.
									Int32.TryParse(args[i + 1], out value);
								}
								break;

							default:
								// Unknown slash flags end the program before any registry access;
								// bare operands are skipped.
								if (args[i].StartsWith("/"))
								{
									Console.WriteLine("Unknow flag: " + args[i]);
									return;
								}
								break;
						}
					}
				}
				//Start the process
				Console.WriteLine();
				foreach (string key in KeySearchStart)
				{
					LookForAndAddKey(key, searchValue, valueName, value, createValue);
				}
			}
		}

		/// <summary>
		/// Keys that can't be opened are passed over, since the exceptions are only stored in err.
		/// </summary>
		static void LookForAndAddKey(string baseKey, string searchValue, string valueName, int value, bool createValue)
		{
			string[] subKeys = null;
			Exception err;
			try
			{
				subKeys = Registry.LocalMachine.OpenSubKey(baseKey).GetSubKeyNames();
			}catch(Exception e)
			{
				err = e;
			}
			if (subKeys != null && subKeys.Length > 0)
			{
				foreach (string subKey in subKeys)
				{
					if (keyFound && !createAllValues)
					{
						break;
					}
					LookForAndAddKey(baseKey + "\\" + subKey, searchValue, valueName, value, createValue);
				}
			}
			// Once a deeper key matched, this key's own values are skipped too.
			if (keyFound && !createAllValues)
			{
				return;
			}
			string[] valueNames = null;
			try
			{
				valueNames = Registry.LocalMachine.OpenSubKey(baseKey).GetValueNames();
			}catch(Exception e)
			{
				err = e;
			}
			if (valueNames != null)
			{
				foreach (string valName in valueNames)
				{
					if (valName.ToLower() == searchValue.ToLower())
					{
						if (createValue)
						{
							try
							{
								// If the write fails, keyFound stays false, so the search keeps
								// looking in later keys.
								Registry.LocalMachine.OpenSubKey(baseKey, true).SetValue(valueName, value, RegistryValueKind.DWord);
								Console.WriteLine("(+) Added value to " + baseKey);
								keyFound = true;
							}
							catch (Exception e)
							{
								err = e;
								Console.WriteLine("(!) Error trying to add value to " + baseKey + ". Reason: " + err.Message);
							}
						}
						else
						{
							try
							{
								Registry.LocalMachine.OpenSubKey(baseKey, true).DeleteValue(valueName);
								Console.WriteLine("(-) Removed value from " + baseKey);
								keyFound = true;
							}
							catch (Exception e)
							{
								err = e;
								// Recognises a missing value by the exception's message text and
								// counts it as done, so the walk stops as after a removal.
								if (err.Message == "No value exists with that name.")
								{
									Console.WriteLine("(-) Value has already been removed from " + baseKey);
									keyFound = true;
								}
								else
								{
									Console.WriteLine("(!) Error trying to remove value from " + baseKey + ". Reason: " + err.Message);
								}
							}
						}
					}
				}
			}
		}
	}
}
