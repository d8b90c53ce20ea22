/*
 * Reads one value from a subkey under a given root key and returns it as a string, or returns the
 * error text if anything fails.
 */
using System;
using Microsoft.Win32;

namespace Lorvevex.SynfoStats
{
	internal class RegHelper
	{

		public RegHelper()
		{ }


		public static string readRegistryKey(RegistryKey regRootKey , string regKey , string regKeyValue)
		{

			string ReturnString = "";
			try
			{
				// If the value is missing, GetValue yields null and ToString throws, so the caller
				// gets the error text instead.
				regRootKey = regRootKey.OpenSubKey(regKey , true);
				ReturnString = regRootKey.GetValue(regKeyValue).ToString();
			}
			catch(Exception e)
			{
				string s = "Unable to process RegistryKey. ERROR:" + e.ToString() + ".";
				ReturnString = s;
				Console.WriteLine(Environment.NewLine + s + Environment.NewLine);
			}
			finally
			{
				if (regRootKey != null)
				{
					regRootKey.Close();
				}
			}
			return ReturnString ; 
		
		}
	}
}
