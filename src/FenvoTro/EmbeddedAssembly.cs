/*
 * Loads assemblies stored as manifest resources of the running program into a static table keyed
 * by full name. Get returns null for any name that Load has not stored.
 */
using System.Collections;
using System.IO;
using System.Reflection;

namespace FenvoTro
{
    // Loads assemblies embedded as resources of this program and hands them to the resolver
    public class EmbeddedAssembly
    {
        private static Hashtable dic = new Hashtable();

        public static void Load(string embeddedResource, string fileName)
        {
            using (Stream stm = Assembly.GetExecutingAssembly().GetManifestResourceStream(embeddedResource))
            {
                byte[] ba = new byte[stm.Length];
                stm.Read(ba, 0, ba.Length);
                Assembly asm = Assembly.Load(ba);
                // A second resource with the same full name replaces the first entry.
                dic[asm.FullName] = asm;
            }
        }

        public static Assembly Get(string assemblyFullName)
        {
            return (Assembly)dic[assemblyFullName];
        }
    }
}
