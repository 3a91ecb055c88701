// Stand-in for the host application's COM helpers (not the real host). This machine has no COM,
// so no application is ever running: GetActiveObject fails as it does when the application is closed.
using System.Dynamic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Finkit.ManicTime.Common.Win32.COM;

public static class MarshalEx
{
    public const int MK_E_UNAVAILABLE = unchecked((int)0x800401E3);

    public static object GetActiveObject(string progId) =>
        throw new COMException($"Operation unavailable: no running object for {progId}", MK_E_UNAVAILABLE);
}

/// <summary>A dynamic view of an object that reads its members by reflection (late binding).</summary>
public static class ReflectionDynamicWrapperExtension
{
    public static dynamic AsDynamic(object target) => target == null ? null : new ReflectionDynamicWrapper(target);

    public static dynamic Wrap(object target) => AsDynamic(target);

    private class ReflectionDynamicWrapper(object target) : DynamicObject
    {
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = target.GetType().InvokeMember(binder.Name,
                BindingFlags.GetProperty | BindingFlags.GetField | BindingFlags.Public | BindingFlags.Instance,
                null, target, null);
            return true;
        }
    }
}
