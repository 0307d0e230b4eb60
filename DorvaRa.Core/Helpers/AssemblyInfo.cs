using System.Linq;
using System.Reflection;

namespace DorvaRa.Core.Helpers
{
    public static class AssemblyInfo
    {
        public static string Company { get; private set; }
        public static string Product { get; private set; }
        public static string FileVersion { get; private set; }

        static AssemblyInfo()
        {
            var assembly = typeof(AssemblyInfo).GetTypeInfo().Assembly;
            var attributes = assembly.GetCustomAttributes().ToArray();
            if (attributes == null || attributes.Length == 0) return;

            Company = attributes.OfType<AssemblyCompanyAttribute>().First().Company;
            Product = attributes.OfType<AssemblyProductAttribute>().First().Product;
            FileVersion = attributes.OfType<AssemblyFileVersionAttribute>().First().Version;
        }
    }
}
