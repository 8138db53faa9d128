/*
 * Turns each command-line word into one field of a SetupData, then prints every value back through
 * the IStandardUIData getters in a fixed order. Main fills the fields directly and stops at the
 * first word it can't use, with exit code 1 and nothing on standard output. Only when every word
 * parses does Print run and Main return 0.
 */
using System;
using StandardSetupTypeLib;

namespace SetupDataExample
{
	/// <summary>
	/// A caller reading the setup's choices through IStandardUIData. Arguments are name=value words:
	/// SetupAction (a StandardSetupAction name or number), the flags (true or false) and the two
	/// language lists, each named as its Get method without "Get".
	/// </summary>
	static class Program
	{
		static int Main(string[] args)
		{
			var data = new SetupData();
			foreach (string arg in args)
			{
				// The count of 2 keeps any further '=' in the value, so
				// "SelectedSetupLanguages=a=b" stores "a=b". A word with no '=' gets an empty
				// value, which the flags and SetupAction reject but the language lists store.
				string[] nameValue = arg.Split('=', 2);
				string value = nameValue.Length > 1 ? nameValue[1] : string.Empty;
				bool parsed = true;
				// Names match case-sensitively, and a name given twice keeps its last value.
				switch (nameValue[0])
				{
					// With ignoreCase true, a member name in any case is taken, and so is any
					// integer, even one that no member has.
					case "SetupAction": parsed = Enum.TryParse(value, true, out data.SetupAction); break;
					case "IsUpgrade": parsed = bool.TryParse(value, out data.IsUpgrade); break;
					case "RemoveShared": parsed = bool.TryParse(value, out data.RemoveShared); break;
					case "RemoveUserSettings": parsed = bool.TryParse(value, out data.RemoveUserSettings); break;
					case "SupportedSetupLanguages": data.SupportedSetupLanguages = value; break;
					case "SelectedSetupLanguages": data.SelectedSetupLanguages = value; break;
					case "IsPreviousJAWSVersion2Selected": parsed = bool.TryParse(value, out data.IsPreviousJAWSVersion2Selected); break;
					case "IsPreviousJAWSVersion1Selected": parsed = bool.TryParse(value, out data.IsPreviousJAWSVersion1Selected); break;
					case "IsSilentMigrationSelected": parsed = bool.TryParse(value, out data.IsSilentMigrationSelected); break;
					default: parsed = false; break;
				}
				if (!parsed)
				{
					Console.Error.WriteLine("not understood: " + arg + " (SetupAction takes a StandardSetupAction name or number, a flag true or false)");
					return 1;
				}
			}
			Print(data);
			return 0;
		}

		/// <summary>
		/// Takes the interface, so it reads only through the out-parameter getters and works with
		/// any IStandardUIData.
		/// </summary>
		static void Print(IStandardUIData setupData)
		{
			setupData.GetSetupAction(out StandardSetupAction setupAction);
			Console.WriteLine($"SetupAction: {setupAction} ({(int)setupAction})");
			setupData.GetIsUpgrade(out bool isUpgrade);
			Console.WriteLine("IsUpgrade: " + isUpgrade);
			setupData.GetRemoveShared(out bool removeShared);
			Console.WriteLine("RemoveShared: " + removeShared);
			setupData.GetRemoveUserSettings(out bool removeUserSettings);
			Console.WriteLine("RemoveUserSettings: " + removeUserSettings);
			setupData.GetSupportedSetupLanguages(out string supportedSetupLanguages);
			Console.WriteLine("SupportedSetupLanguages: " + supportedSetupLanguages);
			setupData.GetSelectedSetupLanguages(out string selectedSetupLanguages);
			Console.WriteLine("SelectedSetupLanguages: " + selectedSetupLanguages);
			setupData.GetIsPreviousJAWSVersion2Selected(out bool isPreviousJAWSVersion2Selected);
			Console.WriteLine("IsPreviousJAWSVersion2Selected: " + isPreviousJAWSVersion2Selected);
			setupData.GetIsPreviousJAWSVersion1Selected(out bool isPreviousJAWSVersion1Selected);
			Console.WriteLine("IsPreviousJAWSVersion1Selected: " + isPreviousJAWSVersion1Selected);
			setupData.GetIsSilentMigrationSelected(out bool isSilentMigrationSelected);
			Console.WriteLine("IsSilentMigrationSelected: " + isSilentMigrationSelected);
		}
	}
}
