// Stand-in for Spring.NET's context registry (Spring.Core is not served here): only the members the
// module calls. An object is made from the first loaded type that has the asked name or implements
// an interface of that name; none is configured, so GetObject gives null when nothing matches.
using System;
using System.Linq;

namespace Spring.Objects.Factory
{
    public interface IObjectFactory
    {
        object GetObject(string name, object[] arguments);
    }
}

namespace Spring.Context
{
    public interface IApplicationContext : Spring.Objects.Factory.IObjectFactory
    {
    }
}

namespace Spring.Context.Support
{
    public static class ContextRegistry
    {
        private static readonly IApplicationContext s_context = new AssemblyContext();

        public static IApplicationContext GetContext() { return s_context; }

        private class AssemblyContext : IApplicationContext
        {
            public object GetObject(string name, object[] arguments)
            {
                Type t = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes())
                    .FirstOrDefault(x => !x.IsAbstract && (x.Name == name || x.GetInterface(name) != null));
                return t == null ? null : Activator.CreateInstance(t, arguments);
            }
        }
    }
}
