/*
 * Declares managed views of the Visual Studio setup configuration COM interfaces, used to
 * enumerate installed instances and read their details. Each interface is bound by its GUID and
 * called through IUnknown vtable slots, so the method order in each declaration fixes the slot and
 * must match the native layout. An enumerator's Next fills a caller array with instance objects,
 * and each instance exposes paths, versions, state flags, packages and a property store.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Setup.Configuration;

namespace VisualStudioConfiguration
{
    /// <summary>
    /// Complete sets all 32 bits, so a state holding only the four named flags, value 15, does not
    /// equal Complete.
    /// </summary>
    [Flags]
    public enum InstanceState : uint
    {
        None = 0,
        Local = 1,
        Registered = 2,
        NoRebootRequired = 4,
        NoErrors = 8,
        Complete = 0xFFFFFFFF,
    }

    [ComImport]
    [Guid("6380BCFF-41D3-4B2E-8B2E-BF8A6810C848")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumSetupInstances
    {
        /// <summary>
        /// Fills up to celt entries of the caller's array, which must hold at least that many, and
        /// reports through pceltFetched how many were written; a count below celt means the
        /// sequence ran out.
        /// </summary>
        void Next([In, MarshalAs(UnmanagedType.U4)] int celt,
            [Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Interface)] ISetupInstance[] rgelt,
            [MarshalAs(UnmanagedType.U4)] out int pceltFetched);

        void Skip([In, MarshalAs(UnmanagedType.U4)] int celt);
        void Reset();
        [return: MarshalAs(UnmanagedType.Interface)]
        IEnumSetupInstances Clone();
    }

    [ComImport]
    [Guid("26AAB78C-4A60-49D6-AF3B-3C35BC93365D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISetupConfiguration2 : ISetupConfiguration
    {
        [return: MarshalAs(UnmanagedType.Interface)]
        IEnumSetupInstances EnumInstances();

        [return: MarshalAs(UnmanagedType.Interface)]
        ISetupInstance GetInstanceForCurrentProcess();

        [return: MarshalAs(UnmanagedType.Interface)]
        ISetupInstance GetInstanceForPath([In, MarshalAs(UnmanagedType.LPWStr)] string path);

        [return: MarshalAs(UnmanagedType.Interface)]
        IEnumSetupInstances EnumAllInstances();
    }

    [ComImport]
    [Guid("89143C9A-05AF-49B0-B717-72E218A2185C")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISetupInstance2 : ISetupInstance
    {
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetInstanceId();

        /// <summary>
        /// Combine the halves as ((long)dwHighDateTime &lt;&lt; 32) | (uint)dwLowDateTime and pass
        /// the result to DateTime.FromFileTime to get a local time.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Struct)]
        System.Runtime.InteropServices.ComTypes.FILETIME GetInstallDate();

        [return: MarshalAs(UnmanagedType.BStr)]
        string GetInstallationName();

        [return: MarshalAs(UnmanagedType.BStr)]
        string GetInstallationPath();

        [return: MarshalAs(UnmanagedType.BStr)]
        string GetInstallationVersion();

        [return: MarshalAs(UnmanagedType.BStr)]
        string GetDisplayName([In, MarshalAs(UnmanagedType.U4)] int lcid);

        [return: MarshalAs(UnmanagedType.BStr)]
        string GetDescription([In, MarshalAs(UnmanagedType.U4)] int lcid);

        [return: MarshalAs(UnmanagedType.BStr)]
        string ResolvePath([In, MarshalAs(UnmanagedType.LPWStr)] string pwszRelativePath);

        /// <summary>
        /// The native 32-bit value maps directly onto the uint-backed InstanceState flags.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U4)]
        InstanceState GetState();

        /// <summary>
        /// A SAFEARRAY of IUnknown pointers arrives as a managed array of package references.
        /// </summary>
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UNKNOWN)]
        ISetupPackageReference[] GetPackages();

        ISetupPackageReference GetProduct();

        [return: MarshalAs(UnmanagedType.BStr)]
        string GetProductPath();

        /// <summary>
        /// VARIANT_BOOL uses -1 for true and 0 for false, and the marshaler turns it into bool.
        /// </summary>
        [return: MarshalAs(UnmanagedType.VariantBool)]
        bool IsLaunchable();

        [return: MarshalAs(UnmanagedType.VariantBool)]
        bool IsComplete();

        [return: MarshalAs(UnmanagedType.Interface)]
        ISetupPropertyStore GetProperties();

        [return: MarshalAs(UnmanagedType.BStr)]
        string GetEnginePath();
    }

    [ComImport]
    [Guid("DA8D8A16-B2B6-4487-A2F1-594CCCCD6BF5")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISetupPackageReference
    {
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetId();

        [return: MarshalAs(UnmanagedType.BStr)]
        string GetVersion();

        [return: MarshalAs(UnmanagedType.BStr)]
        string GetChip();

        [return: MarshalAs(UnmanagedType.BStr)]
        string GetLanguage();

        [return: MarshalAs(UnmanagedType.BStr)]
        string GetBranch();

        /// <summary>
        /// Through a reference typed as this interface, GetType() binds here and returns a string
        /// rather than a System.Type.
        /// </summary>
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetType();

        [return: MarshalAs(UnmanagedType.BStr)]
        string GetUniqueId();

        [return: MarshalAs(UnmanagedType.VariantBool)]
        bool GetIsExtension();
    }

    [ComImport]
    [Guid("c601c175-a3be-44bc-91f6-4568d230fc83")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISetupPropertyStore
    {
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)]
        string[] GetNames();

        /// <summary>
        /// The returned VARIANT is unmarshaled to a boxed value whose runtime type depends on the
        /// property.
        /// </summary>
        object GetValue([In, MarshalAs(UnmanagedType.LPWStr)] string pwszName);
    }
}
