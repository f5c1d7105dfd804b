// Stand-in for Il2CppInterop.Common.Il2CppInteropUtils: the method-info pointer field of a generated
// method. Here every managed method of the stand-in game has one, holding the pointer that
// IL2CPP.il2cpp_runtime_invoke resolves back to the method.
using System.Globalization;
using System.Reflection;
using Il2CppInterop.Runtime;

namespace Il2CppInterop.Common;

public static class Il2CppInteropUtils
{
    public static FieldInfo GetIl2CppMethodInfoPointerFieldForGeneratedMethod(MethodBase method) =>
        new MethodInfoPointerField(method);

    /// <summary>The static field "NativeMethodInfoPtr_..." of a method, read-only.</summary>
    private sealed class MethodInfoPointerField : FieldInfo
    {
        private readonly MethodBase _method;
        public MethodInfoPointerField(MethodBase method) => _method = method;

        public override object GetValue(object? obj) => NativeClasses.Of(_method);
        public override void SetValue(object? obj, object? value, BindingFlags invokeAttr, Binder? binder, CultureInfo? culture) =>
            throw new FieldAccessException("NativeMethodInfoPtr fields are read-only");
        public override FieldAttributes Attributes => FieldAttributes.Static | FieldAttributes.Private | FieldAttributes.InitOnly;
        public override RuntimeFieldHandle FieldHandle => throw new NotSupportedException();
        public override Type FieldType => typeof(IntPtr);
        public override Type? DeclaringType => _method.DeclaringType;
        public override string Name => "NativeMethodInfoPtr_" + _method.Name;
        public override Type? ReflectedType => _method.DeclaringType;
        public override object[] GetCustomAttributes(bool inherit) => [];
        public override object[] GetCustomAttributes(Type attributeType, bool inherit) => [];
        public override bool IsDefined(Type attributeType, bool inherit) => false;
    }
}
