// Stands in for the native setup program's object, which hands IStandardUIData in through COM. It
// is filled from the command line; what is not given stays false, empty or Unknown.
using StandardSetupTypeLib;

namespace SetupDataExample
{
	/// <summary>
	/// Keeps each value in a public field that Main writes directly, passing fields as out
	/// arguments to TryParse. Each Get method copies its field to the out parameter unchanged, with
	/// no check or conversion.
	/// </summary>
	class SetupData : IStandardUIData
	{
		/// <summary>
		/// Main passes this field to Enum.TryParse as an out argument, so a value that fails to
		/// parse resets it, but Main exits before printing in that case.
		/// </summary>
		public StandardSetupAction SetupAction;
		public bool IsUpgrade;
		public bool RemoveShared;
		public bool RemoveUserSettings;
		/// <summary>
		/// Language lists are stored as the raw text after '=' and are never split or checked.
		/// </summary>
		public string SupportedSetupLanguages = string.Empty;
		public string SelectedSetupLanguages = string.Empty;
		public bool IsPreviousJAWSVersion2Selected;
		public bool IsPreviousJAWSVersion1Selected;
		public bool IsSilentMigrationSelected;

		public void GetSetupAction(out StandardSetupAction setupAction) => setupAction = SetupAction;
		public void GetIsUpgrade(out bool isUpgrade) => isUpgrade = IsUpgrade;
		public void GetRemoveShared(out bool removeShared) => removeShared = RemoveShared;
		public void GetRemoveUserSettings(out bool removeUserSettings) => removeUserSettings = RemoveUserSettings;
		public void GetSupportedSetupLanguages(out string supportedSetupLanguages) => supportedSetupLanguages = SupportedSetupLanguages;
		public void GetSelectedSetupLanguages(out string selectedSetupLanguages) => selectedSetupLanguages = SelectedSetupLanguages;
		public void GetIsPreviousJAWSVersion2Selected(out bool isPreviousJAWSVersion2Selected) => isPreviousJAWSVersion2Selected = IsPreviousJAWSVersion2Selected;
		public void GetIsPreviousJAWSVersion1Selected(out bool isPreviousJAWSVersion1Selected) => isPreviousJAWSVersion1Selected = IsPreviousJAWSVersion1Selected;
		public void GetIsSilentMigrationSelected(out bool isSilentMigrationSelected) => isSilentMigrationSelected = IsSilentMigrationSelected;
	}
}
