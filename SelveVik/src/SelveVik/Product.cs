/*
 * The program's name and version, as its build sets them. The name is also the installer's name
 * on the update server and the folder name of its data.
 */
using System.Reflection;
using App.Updates;

namespace SelveVik;

internal static class Product
{
    public static string Name => Assembly.GetEntryAssembly()?.GetName().Name ?? nameof(SelveVik);

    public static string Version => ExecutableSwapper.GetAssemblyVersion().ToString();
}
