using System;
using System.ComponentModel.Design;
using JallaRel.PostgreSql.Vs.DDEX;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

// Does Visual Studio's part: loads the package by name, sites it, asks it for the factory service
// twice and reads what the About box shows.
static class Program
{
    static void Main()
    {
        var type = Type.GetType("JallaRel.PostgreSql.Vs.PgSqlDataProviderPackage, JallaRelPostgreSqlVs", true);
        var package = (Package)Activator.CreateInstance(type, true);
        package.SetSite(new ServiceContainer());

        var first = package.GetService(typeof(PgSqlProviderObjectFactory));
        var second = package.GetService(typeof(PgSqlProviderObjectFactory));
        Console.WriteLine($"Factory service: {first?.GetType().FullName}; same object both times: {ReferenceEquals(first, second)}");

        var product = (IVsInstalledProduct)package;
        product.OfficialName(out string name);
        product.ProductDetails(out string details);
        product.ProductID(out string id);
        Console.WriteLine($"Name: {name}\nDetails:\n{details}\nID: {id}");
    }
}
