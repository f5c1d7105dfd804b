using System;
using Il2CppInterop.Common;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace ForgeSkin.Plugin {
    // Direct calls through the engine's method pointers.
    internal static class Native {
        // The method info pointer stored for a generated method.
        public static IntPtr Method(System.Reflection.MethodBase method) =>
            (IntPtr)Il2CppInteropUtils.GetIl2CppMethodInfoPointerFieldForGeneratedMethod(method).GetValue(null);

        /// <summary>
        /// Resolves the override for the object's runtime class.
        /// </summary>
        public static IntPtr Virtual(Il2CppObjectBase o, IntPtr method) =>
            IL2CPP.il2cpp_object_get_virtual_method(o.Pointer, method);

        // Invokes a resolved method without arguments and rethrows its exception.
        public static unsafe IntPtr Call(Il2CppObjectBase o, IntPtr resolved) {
            IntPtr exception = IntPtr.Zero;
            // A null argument pointer passes no arguments, and exception receives any thrown
            // engine exception.
            IntPtr value = IL2CPP.il2cpp_runtime_invoke(resolved, o.Pointer, null, ref exception);
            // Turns a thrown engine exception into a managed one before the value is used.
            Il2CppException.RaiseExceptionIfNecessary(exception);
            return value;
        }

        // Reads a float field at a byte offset into the object.
        public static unsafe float Float(Il2CppObjectBase o, int offset) => *(float*)(o.Pointer + offset);

        // Reads a pointer field at a byte offset into the object.
        public static unsafe IntPtr Field(Il2CppObjectBase o, int offset) => *(IntPtr*)(o.Pointer + offset);
    }
}
