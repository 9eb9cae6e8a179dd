/*
 * Offers one shared ServerComputer and the assembly's AssemblyInfo as static fields, each built
 * once when its type initializes.
 */
using Microsoft.VisualBasic.ApplicationServices;
using Microsoft.VisualBasic.Devices;

namespace FenvoTro.My
{
    internal static class MyProject
    {
        internal static readonly ServerComputer Computer = new ServerComputer();

        internal static class Application
        {
            internal static readonly AssemblyInfo Info = new AssemblyInfo(typeof(MyProject).Assembly);
        }
    }
}
