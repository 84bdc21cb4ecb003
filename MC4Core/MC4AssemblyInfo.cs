using System.Reflection;

namespace MC4Core
{
    /// <summary>
    /// Version and product name of an assembly, read from its attributes.
    /// </summary>
    public class MC4AssemblyInfo
    {
        public static MC4AssemblyInfo EntryAssemblyInfo { get; } = new MC4AssemblyInfo(Assembly.GetEntryAssembly() ?? typeof(MC4AssemblyInfo).Assembly);

        public string VersionAndBuild { get; }
        public string Product { get; }

        public MC4AssemblyInfo(Assembly AAssembly)
        {
            VersionAndBuild = AAssembly.GetName().Version?.ToString();
            Product = AAssembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? AAssembly.GetName().Name;
        }
    }
}
