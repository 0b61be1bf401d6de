// Stand-in for the host's COM helpers. There is no COM here: GetActiveObject answers as on a
// machine where the program isn't running.
using System.Dynamic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        private const int MkEUnavailable = unchecked((int)0x800401E3);

        public static object GetActiveObject(string progId)
        {
            throw new COMException($"No running instance of {progId} is registered.", MkEUnavailable);
        }
    }

    public static class ReflectionDynamicWrapperExtension
    {
        /// <summary>Wraps an object so that its properties are read through reflection.</summary>
        public static dynamic AsDynamic(object target)
        {
            return new ReflectionDynamicWrapper(target);
        }

        private sealed class ReflectionDynamicWrapper(object target) : DynamicObject
        {
            public override bool TryGetMember(GetMemberBinder binder, out object? result)
            {
                result = target.GetType().InvokeMember(binder.Name, BindingFlags.GetProperty, null, target, null);
                return true;
            }
        }
    }
}
