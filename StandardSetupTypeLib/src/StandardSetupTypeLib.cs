/*
 * Declares a COM interface that managed code uses to read setup choices from a native object: the
 * setup action, the upgrade and removal flags, the supported and selected language lists, and the
 * migration selections. The enum below gives the action values. Each getter hands back its value
 * through an out parameter instead of a return value.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace StandardSetupTypeLib
{
	/// <summary>
	/// With ComImport, TypeIdentifier marks this as an embedded interop type, so the runtime
	/// matches it by GUID to equivalent declarations in other assemblies. COM calls by vtable slot,
	/// so the methods must keep this order.
	/// </summary>
	[ComImport]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("4969EAAE-4D8D-453B-8E5B-620E14A7B613")]
	[TypeIdentifier]
	public interface IStandardUIData
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		void GetSetupAction(out StandardSetupAction setupAction);

		[MethodImpl(MethodImplOptions.InternalCall)]
		void GetIsUpgrade(out bool isUpgrade);

		[MethodImpl(MethodImplOptions.InternalCall)]
		void GetRemoveShared(out bool removeShared);

		[MethodImpl(MethodImplOptions.InternalCall)]
		void GetRemoveUserSettings(out bool removeUserSettings);

		[MethodImpl(MethodImplOptions.InternalCall)]
		void GetSupportedSetupLanguages([MarshalAs(UnmanagedType.BStr)] out string supportedSetupLanguages);

		[MethodImpl(MethodImplOptions.InternalCall)]
		void GetSelectedSetupLanguages([MarshalAs(UnmanagedType.BStr)] out string selectedSetupLanguages);

		[MethodImpl(MethodImplOptions.InternalCall)]
		void GetIsPreviousJAWSVersion2Selected(out bool isPreviousJAWSVersion2Selected);

		[MethodImpl(MethodImplOptions.InternalCall)]
		void GetIsPreviousJAWSVersion1Selected(out bool isPreviousJAWSVersion1Selected);

		[MethodImpl(MethodImplOptions.InternalCall)]
		void GetIsSilentMigrationSelected(out bool isSilentMigrationSelected);
	}
	/// <summary>
	/// The scope GUID and full name let the runtime treat this enum as equivalent across
	/// assemblies.
	/// </summary>
	[TypeIdentifier("D3996D6D-5126-4DBF-A9DA-581E995283D0", "StandardSetupTypeLib.StandardSetupAction")]
	public enum StandardSetupAction
	{
		/// <summary>
		/// These values cross the COM boundary as plain integers, so renumbering one changes which
		/// action the native side means.
		/// </summary>
		StandardSetupActionUnknown = 0,
		StandardSetupActionInstall = 1,
		StandardSetupActionRepair = 2,
		StandardSetupActionUninstall = 3,
		StandardSetupActionLayout = 4,
		StandardSetupActionCache = 5,
		StandardSetupActionHelp = 6,
		StandardSetupActionMoreHelp = 7,
		StandardSetupActionExtractSettings = 8,
		StandardSetupActionExtractAdditionalSettings = 9
	}

}
