/*
 * Declares the COM interop types for the BITS extension setup factory, so managed code can create
 * the native factory and ask it for a setup object by path. The plain interface carries the
 * dispatch member. The coclass interface points at BITSExtensionSetupFactoryClass through CoClass,
 * so new BITSExtensionSetupFactory() in C# creates the COM object registered under that class
 * GUID. GetObject passes the path as a BSTR and returns a COM interface.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace BitsMgrInterop
{
#pragma warning disable 108
    [ComImport, SuppressUnmanagedCodeSecurity, Guid("D5D2D542-5503-4E64-8B48-72EF91A32EE1"), TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
    internal interface IBITSExtensionSetupFactory
    {
        /// <summary>
        /// DispId 1 and the interface GUID identify this member to COM, so they must stay as the
        /// native type library defines them.
        /// </summary>
        [DispId(1), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IBITSExtensionSetup GetObject([In, MarshalAs(UnmanagedType.BStr)] string Path);
    }

    /// <summary>
    /// This interface shares the GUID of the interface above, and it is the type that C# code
    /// instantiates.
    /// </summary>
    [ComImport, SuppressUnmanagedCodeSecurity, CoClass(typeof(BITSExtensionSetupFactoryClass)), Guid("D5D2D542-5503-4E64-8B48-72EF91A32EE1"), TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
    internal interface BITSExtensionSetupFactory : IBITSExtensionSetupFactory
    {
    }

    /// <summary>
    /// ClassInterface None means no class interface is exposed, so callers reach the object only
    /// through the factory interface.
    /// </summary>
    [TypeLibType(TypeLibTypeFlags.FCanCreate), Guid("EFBBAB68-7286-4783-94BF-9461D8B7E7E9"), SuppressUnmanagedCodeSecurity, ClassInterface(ClassInterfaceType.None), ComImport]
    internal class BITSExtensionSetupFactoryClass : IBITSExtensionSetupFactory, BITSExtensionSetupFactory
    {
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public virtual extern IBITSExtensionSetup GetObject([In, MarshalAs(UnmanagedType.BStr)] string Path);
    }

#pragma warning restore 108
}
