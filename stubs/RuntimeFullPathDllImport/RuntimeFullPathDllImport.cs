// Stand-in for the maker's Evritra.RuntimeFullPathDllImport library: binds an export of a native DLL
// given by its full path at run time (the path is known only then, e.g. beside the add-in), as a
// P/Invoke method with the signature of a delegate; the export is the template method's name.
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;

namespace Evritra.RuntimeFullPathDllImport
{
    public static class RuntimeFullPathDllImport<TDelegate> where TDelegate : class
    {
        public static TDelegate CreatePInvokeMethod(string dllFullPath, TDelegate template)
        {
            var method = ((Delegate)(object)template).Method;
            var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("PInvoke_" + method.Name), AssemblyBuilderAccess.Run);
            var type = assembly.DefineDynamicModule("PInvoke").DefineType("NativeMethods", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
            type.DefinePInvokeMethod(method.Name, dllFullPath,
                MethodAttributes.Public | MethodAttributes.Static | MethodAttributes.PinvokeImpl, CallingConventions.Standard,
                method.ReturnType, method.GetParameters().Select(p => p.ParameterType).ToArray(),
                CallingConvention.Winapi, CharSet.Unicode).SetImplementationFlags(MethodImplAttributes.PreserveSig);
            var bound = type.CreateType().GetMethod(method.Name);
            return (TDelegate)(object)Delegate.CreateDelegate(typeof(TDelegate), bound);
        }
    }
}
