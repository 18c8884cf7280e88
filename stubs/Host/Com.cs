// Stand-in for the host's late-bound COM helper. There is no COM under Mono: GetActiveObject answers
// a new instance of a loaded class whose [ProgId] is the one asked for, as Mono's CreateObject does.
using System;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class ReflectionDynamicWrapperExtension
    {
        private const int OperationUnavailable = unchecked((int)0x800401E3);

        public static object GetActiveObject(string progId)
        {
            var type = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(Host.Program.LoadableTypes)
                .FirstOrDefault(t => t.GetCustomAttribute<ProgIdAttribute>()?.Value == progId);
            if (type == null)
                throw new COMException("Operation unavailable", OperationUnavailable);
            return Activator.CreateInstance(type);
        }

        public static dynamic ToReflectionDynamicWrapper(this object target)
        {
            return new Wrapper(target);
        }

        private class Wrapper : DynamicObject
        {
            private readonly object _target;

            public Wrapper(object target)
            {
                _target = target;
            }

            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                result = _target.GetType().InvokeMember(binder.Name, BindingFlags.GetProperty, null, _target, null);
                return true;
            }
        }
    }
}
