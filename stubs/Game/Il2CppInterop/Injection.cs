// Stand-in for Il2CppInterop.Runtime.Injection: the plug-in imports the namespace but injects no
// class, so ClassInjector has no members here.
namespace Il2CppInterop.Runtime.Injection;

public static class ClassInjector { }
