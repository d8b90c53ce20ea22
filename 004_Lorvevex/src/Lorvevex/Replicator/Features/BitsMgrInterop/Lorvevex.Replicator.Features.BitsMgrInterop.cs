/*
 * COM interop declarations for the BITS IIS server extension's setup factory. The creatable class
 * is cast to IBITSExtensionSetupFactory, and its GetObject takes an IIS metabase path as a BSTR
 * and returns the IBITSExtensionSetup for that path.
 */
namespace Lorvevex.Replicator.Features.BitsMgrInterop
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;
	using System.Security;

	[ComImport, ClassInterface(ClassInterfaceType.None), Guid("EFBBAB68-7286-4783-94BF-9461D8B7E7E9"), SuppressUnmanagedCodeSecurity, TypeLibType(TypeLibTypeFlags.FCanCreate)]
	public class BITSExtensionSetupFactoryClass : IBITSExtensionSetupFactory, BITSExtensionSetupFactory
	{
		/// <summary>
		/// The COM runtime supplies the body. Creating an instance throws a COMException when the
		/// class GUID is not registered on the machine.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall), DispId(1)][return: MarshalAs(UnmanagedType.Interface)]
		public virtual extern IBITSExtensionSetup GetObject([In, MarshalAs(UnmanagedType.BStr)] string Path);
	}

	[ComImport, Guid("D5D2D542-5503-4E64-8B48-72EF91A32EE1"), SuppressUnmanagedCodeSecurity, TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
	public interface IBITSExtensionSetupFactory
	{
		[DispId(1), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.Interface)]
		IBITSExtensionSetup GetObject([In, MarshalAs(UnmanagedType.BStr)] string Path);
	}
}
